using System.Windows;

namespace ShopAdminZugang;

public partial class App : Application
{
}
