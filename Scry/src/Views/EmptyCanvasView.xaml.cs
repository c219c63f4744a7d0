/*
 * Code-behind that only loads this view's XAML layout when constructed and holds no state or
 * logic.
 */
using System.Windows.Controls;
using Scry.Services;

namespace Scry.Views;

public partial class EmptyCanvasView : UserControl
{
    public EmptyCanvasView(ActivationService activation, AnalyticsService analytics,
        ClientDeviceService device)
    {
        InitializeComponent();
    }
}
