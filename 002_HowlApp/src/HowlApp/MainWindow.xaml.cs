using System.Windows;
using Application = System.Windows.Application;
using WinForms = System.Windows.Forms;
using System.Windows.Media.Animation;
using WpfPoint = System.Windows.Point;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfVisibility = System.Windows.Visibility;

namespace HowlApp;
