/*
 * Loads the window's XAML, then routes two child controls' events to the view model in
 * DataContext: picking a sign-in provider starts an async sign-in, and a slot purchase request
 * passes the slot's Copy value to the view model. If DataContext is not that view model, both
 * events do nothing.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BravelyAccountAvalonia;
using Scry.ViewModels;
using ScryLinuxHost.Services;

namespace Scry.Views;

public partial class PayFirstOnboardingWindow : Window
{
    public PayFirstOnboardingWindow()
    {
        // This must run before FindControl, because the named controls exist only after the XAML
        // loads. A missing control is skipped rather than throwing.
        InitializeComponent();
        var providers = this.FindControl<BravelyProviderButtons>("ProviderButtons");
        if (providers is not null)
            providers.ProviderSelected += OnProviderSelected;
        var offers = this.FindControl<BravelyOfferView>("OfferView");
        if (offers is not null)
            offers.SlotPurchaseRequested += OnSlotPurchaseRequested;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// This is async void because it is an event handler, so callers cannot await the sign-in.
    /// </summary>
    private async void OnProviderSelected(object? sender, AuthProviderHint provider)
    {
        if (DataContext is PayFirstOnboardingViewModel vm)
            await vm.SignInAsync(provider);
    }

    private void OnSlotPurchaseRequested(object? sender, OfferSlotEventArgs e)
    {
        if (DataContext is PayFirstOnboardingViewModel vm)
            vm.SelectSlot(e.Copy);
    }
}
