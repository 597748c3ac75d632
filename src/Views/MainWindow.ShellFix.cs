/*
 * Declares a private three-state enum on MainWindow, with a none value plus onboarding and
 * connection values.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ValriNor.Core;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
    private enum ShellFix { None, Onboarding, Connection }
}
