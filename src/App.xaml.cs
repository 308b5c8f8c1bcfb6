using System.Windows;

namespace ralnenex
{
    public partial class App : Application
    {
    }
}
