using System.Windows;

namespace AnotherStarTrekGame
{
    public partial class App : Application
    {
    }
}
