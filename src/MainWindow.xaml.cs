using System.Windows;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public partial class MainWindow : Window
    {
        public class Smooth { public static bool Legacy; }
        public class ProgRow { public static bool NoStageFix; }
    }
}
