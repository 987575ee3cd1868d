/*
 * Two agent usage providers, identified by explicit values 0 and 1.
 */
namespace GalriVo.Services;

public enum AgentUsageProvider
{
    ClaudeCode = 0,
    Codex = 1,
}
