using System.Windows;

namespace SyteTec.App {

    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
