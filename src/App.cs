using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Wind_Simulator;

public partial class App : Application {
}
