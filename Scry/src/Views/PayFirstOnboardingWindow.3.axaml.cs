using Avalonia.Controls;

namespace Scry.Views;

public partial class PayFirstOnboardingWindow : Window
{
}
