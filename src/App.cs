using System.Windows;

namespace Wind_Simulator;

public partial class App : Application {
}
