using System.Windows;

namespace VeldaTec
{
    public partial class App : Application
    {
    }
}
