using System.Windows;

namespace TorteMex
{
    public partial class App : Application
    {
    }
}
