/*
 * Builds and shows the application's content dialogs and snackbar toasts: simple info, success,
 * error, confirm, choose and prompt dialogs, plus the account flows for membership, point
 * packages, plan purchase, payment and order history, code redemption, device unbinding, OCR error
 * recovery and login. A typical purchase runs from ShowPointRechargeAsync or
 * ShowAccountCenterAsync into ShowMemberCenterAsync. A package or plan button there first closes
 * the member center, then ShowPaymentAsync creates an order. ShowExistingPaymentAsync shows its QR
 * code and polls the order every 3 seconds until it is fulfilled, ends or the user closes the
 * dialog. The two services in the fields are resolved once in the constructor. Account, view model
 * and navigation services are resolved from App.Services on each call. When one dialog leads to
 * another, the click handler hides the open dialog through a captured variable before the next one
 * is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.ViewModels;
using BatchTableRecognition.Views;
using BatchTableRecognition.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui;
using Wpf.Ui.Controls;
using QRCoder;
using TextBlock = Wpf.Ui.Controls.TextBlock;

namespace BatchTableRecognition.Services;

/// <summary>
/// Not static, because it holds the dialog and snackbar services taken from the container, so each
/// instance must be created after App.Services is ready.
/// </summary>
public class AppDialogService
{
    /// <summary>
    /// Hosts every ContentDialog this class shows; each ShowAsync here is awaited, so a dialog
    /// method returns only after its dialog has closed.
    /// </summary>
    private readonly IContentDialogService _dialogService;
    /// <summary>
    /// Used only by the Toast methods near the end of the class.
    /// </summary>
    private readonly ISnackbarService _snackbarService;

    /// <summary>
    /// Offers three ways out when points run short: buy, redeem a code or close. A blank or null
    /// message is replaced by the default localized prompt, and two more localized lines are always
    /// appended after a blank line.
    /// </summary>
    public async Task ShowPointRechargeAsync(string? message = null)
    {
        var prompt = string.IsNullOrWhiteSpace(message)
            ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowPointRechargeAsync.Text01"]
            : message;
        // The arguments map in the order of Choose's parameters: message, title, primary,
        // secondary, close. So Text05 labels the primary (buy) button, Text06 the secondary
        // (redeem) button and the OCR recovery Text04 string the close button.
        var result = await Choose(
            prompt + Environment.NewLine + Environment.NewLine +
            Localization.LocalizationService.Current["Ui.AppDialogService.ShowPointRechargeAsync.Text02"] + Environment.NewLine +
            Localization.LocalizationService.Current["Ui.AppDialogService.ShowPointRechargeAsync.Text03"],
            Localization.LocalizationService.Current["Ui.AppDialogService.ShowPointRechargeAsync.Text04"],
            Localization.LocalizationService.Current["Ui.AppDialogService.ShowPointRechargeAsync.Text05"],
            Localization.LocalizationService.Current["Ui.AppDialogService.ShowPointRechargeAsync.Text06"],
            Localization.LocalizationService.Current["Ui.AppDialogService.OfferOcrRecoveryAsync.Text04"]);
        // Primary leads to the purchase center and Secondary to the redeem dialog. Any other
        // result, such as the close button, does nothing.
        if (result == ContentDialogResult.Primary)
        {
            await ShowPurchaseCenterAsync();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            await ShowRedeemDialogAsync();
        }
    }

    /// <summary>
    /// Loads a fresh account snapshot before opening the member center, so the balance, tier and
    /// trial state shown are current and not taken from the caller.
    /// </summary>
    public async Task ShowPurchaseCenterAsync()
    {
        var accounts = App.Services.GetService<Services.Auth.AccountContractService>();
        // GetService returns null when the account service isn't registered, and an error dialog
        // is shown instead of throwing.
        if (accounts is null)
        {
            await Error(Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text01"], Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text02"]);
            return;
        }

        var account = await accounts.GetAccountAsync();
        // Both a failed call and a successful call without data count as failure. The server
        // message is preferred, and the localized text is used only when that message is blank.
        if (!account.Success || account.Data is null)
        {
            await Error(string.IsNullOrWhiteSpace(account.Message) ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text03"] : account.Message, Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text02"]);
            return;
        }

        await ShowMemberCenterAsync(account.Data);
    }

    /// <summary>
    /// Builds the member center in one 720-wide stack: summary card, order history button, point
    /// packages with a redeem button, plan cards, a comparison table and a notice. It then shows it
    /// and waits until it is closed, either by the close button or by a button that hides it before
    /// opening another dialog.
    /// </summary>
    public async Task ShowMemberCenterAsync(AccountSnapshot account)
    {
        // GetRequiredService throws when the account service is missing, unlike the null checks in
        // ShowPurchaseCenterAsync and ShowPaymentAsync.
        var clientConfig = await App.Services.GetRequiredService<Services.Auth.AccountContractService>().GetClientConfigAsync();
        // There are two policy checks with opposite flags. The purchase check gates the point
        // packages, and the base check gates redeeming. A non-null result is the message to show,
        // and it disables the matching buttons.
        var purchaseClientMessage = ClientPurchasePolicy.Check(clientConfig, Services.Auth.AccountContractService.CurrentClientVersion, redeem: false, pointsPurchase: true);
        var baseClientMessage = ClientPurchasePolicy.Check(clientConfig, Services.Auth.AccountContractService.CurrentClientVersion, redeem: true, pointsPurchase: false);
        var entitlement = account.Entitlement;
        // Declared before the content is built so the click lambdas below can capture it. It is
        // assigned at the end, before ShowAsync, and the lambdas still use ?. when they hide it.
        ContentDialog dialog = null!;
        var content = new StackPanel { Width = 720, Margin = new Thickness(0, 6, 0, 0) };
        var statusParts = new List<string>();
        // Trial states other than "active" and "expired" add nothing. A maintenance date is added
        // on its own, so both parts can appear; the summary card joins them with " · ".
        if (entitlement.Trial.Status == "active") statusParts.Add(Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowMemberCenterAsync.Text01", ("p0", entitlement.Trial.RemainingDays)));
        else if (entitlement.Trial.Status == "expired") statusParts.Add(Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text02"]);
        if (entitlement.MaintenanceUntil is { } until) statusParts.Add(Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowMemberCenterAsync.Text03", ("p0", until)));

        content.Children.Add(BuildMemberSummaryCard(account, statusParts));

        var ordersButton = new Wpf.Ui.Controls.Button
        {
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 116,
            Content = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text04"],
            ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text05"],
            Appearance = ControlAppearance.Primary
        };
        // The handler hides this dialog, which makes the awaited ShowAsync below return, and then
        // opens the order history as a separate dialog.
        ordersButton.Click += async (_, _) =>
        {
            dialog?.Hide(ContentDialogResult.None);
            await ShowPaymentOrderHistoryAsync();
        };
        content.Children.Add(ordersButton);

        var pointsHeader = new System.Windows.Controls.Grid { Margin = new Thickness(2, 20, 2, 10) };
        pointsHeader.ColumnDefinitions.Add(new ColumnDefinition());
        pointsHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pointsHeader.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text06"], FontSize = 18, FontWeight = FontWeights.SemiBold });
        var pointsBalance = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowMemberCenterAsync.Text07", ("p0", account.Points.Balance)), FontSize = 11, Opacity = 0.68 };
        System.Windows.Controls.Grid.SetColumn(pointsBalance, 1);
        pointsHeader.Children.Add(pointsBalance);
        content.Children.Add(pointsHeader);

        var pointsGrid = new System.Windows.Controls.Grid();
        // Seven columns in which even indexes (0, 2, 4, 6) share the width as star columns and odd
        // indexes (1, 3, 5) are fixed 8-pixel gutters. The three packages and the redeem button
        // are placed on columns 0, 2, 4 and 6 below.
        for (var i = 0; i < 7; i++)
        {
            var column = i % 2 == 0 ? new ColumnDefinition() : new ColumnDefinition { Width = new GridLength(8) };
            pointsGrid.ColumnDefinitions.Add(column);
        }
        // Passed to every purchase button as beforePurchase, so the member center is hidden before
        // the payment dialog is opened.
        void CloseMemberCenter() => dialog?.Hide(ContentDialogResult.None);
        // Product codes, point counts and price strings are fixed here. The price text is only
        // shown on the button; the amount charged comes from the order that CreatePaymentAsync
        // returns.
        var p100 = CreatePointPackageButton("points.100", 100, "9.9", CloseMemberCenter);
        var p500 = CreatePointPackageButton("points.500", 500, "39", CloseMemberCenter, emphasized: true);
        var p2000 = CreatePointPackageButton("points.2000", 2000, "129", CloseMemberCenter);
        foreach (var packageButton in new[] { p100, p500, p2000 })
        {
            // A non-null purchase-policy message disables all three package buttons and becomes
            // their tooltip, so the user sees why the buttons are unavailable.
            if (purchaseClientMessage is not null)
            {
                packageButton.IsEnabled = false;
                packageButton.ToolTip = purchaseClientMessage;
            }
        }
        // The redeem button uses the redeem-policy message as its tooltip when blocked and the
        // default hint otherwise. It is enabled only when that message is null.
        var redeemHover = baseClientMessage;
        if (redeemHover is null) redeemHover = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text08"];
        var redeemButton = new Wpf.Ui.Controls.Button { ToolTip = redeemHover, IsEnabled = baseClientMessage is null, MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Stretch, Content = new TextBlock { Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text09"], TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }, Appearance = ControlAppearance.Secondary };
        redeemButton.Click += async (_, _) =>
        {
            dialog?.Hide(ContentDialogResult.None);
            await ShowRedeemDialogAsync();
        };
        System.Windows.Controls.Grid.SetColumn(p100, 0);
        System.Windows.Controls.Grid.SetColumn(p500, 2);
        System.Windows.Controls.Grid.SetColumn(p2000, 4);
        System.Windows.Controls.Grid.SetColumn(redeemButton, 6);
        pointsGrid.Children.Add(p100);
        pointsGrid.Children.Add(p500);
        pointsGrid.Children.Add(p2000);
        pointsGrid.Children.Add(redeemButton);
        content.Children.Add(pointsGrid);
        content.Children.Add(new TextBlock { Margin = new Thickness(2, 8, 2, 0), Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text10"], FontSize = 11, Opacity = 0.66, TextWrapping = TextWrapping.Wrap });

        var plansHeader = new System.Windows.Controls.Grid { Margin = new Thickness(2, 20, 2, 10) };
        plansHeader.ColumnDefinitions.Add(new ColumnDefinition());
        plansHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        plansHeader.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text11"], FontSize = 18, FontWeight = FontWeights.SemiBold });
        var compareHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text12"], FontSize = 11, Opacity = 0.62 };
        System.Windows.Controls.Grid.SetColumn(compareHint, 1);
        plansHeader.Children.Add(compareHint);
        content.Children.Add(plansHeader);
        // Plan cards take the same close action, so buying a plan also hides the member center
        // first.
        content.Children.Add(BuildPlanCards(entitlement.Tier, CloseMemberCenter));
        content.Children.Add(new TextBlock { Margin = new Thickness(2, 20, 0, 10), Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text13"], FontSize = 16, FontWeight = FontWeights.SemiBold });
        // The border clips its child so the square cells of the comparison grid stay inside the
        // rounded corners.
        content.Children.Add(new Border { BorderBrush = ResourceBrush("CardStrokeColorDefaultBrush", Brushes.LightGray), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = BuildPlanComparison(entitlement.Tier) });
        var notice = new System.Windows.Controls.Grid { Margin = new Thickness(2, 14, 2, 0) };
        notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        notice.ColumnDefinitions.Add(new ColumnDefinition());
        notice.Children.Add(new SymbolIcon(SymbolRegular.Info24, 14, filled: false) { Margin = new Thickness(0, 1, 8, 0), FontSize = 15, Opacity = 0.62, VerticalAlignment = VerticalAlignment.Top });
        var noticeText = new TextBlock { FontSize = 11, Opacity = 0.66, Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text14"], TextWrapping = TextWrapping.Wrap };
        System.Windows.Controls.Grid.SetColumn(noticeText, 1);
        notice.Children.Add(noticeText);
        content.Children.Add(notice);

        dialog = new ContentDialog
        {
            Title = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text02"],
            Content = content,
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]
        };
        // CancellationToken.None: the dialog closes only through its buttons or through the Hide
        // calls in the handlers above.
        await _dialogService.ShowAsync(dialog, CancellationToken.None);
    }

    /// <summary>
    /// Lists the user's payment orders and lets one be picked. The pick is only recorded while the
    /// list is open. After the list closes, the chosen order is fetched again and handed to
    /// ShowExistingPaymentAsync, which decides whether to show a QR code or a status message.
    /// </summary>
    private async Task ShowPaymentOrderHistoryAsync()
    {
        var accounts = App.Services.GetService<Services.Auth.AccountContractService>();
        if (accounts is null)
        {
            await Error(Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text01"], Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text04"]);
            return;
        }

        // A failed call or missing data ends the flow with an error dialog, and the history dialog
        // is never built.
        var orders = await accounts.ListPaymentsAsync(null, 50);
        if (!orders.Success || orders.Data is null)
        {
            await Error(string.IsNullOrWhiteSpace(orders.Message) ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentOrderHistoryAsync.Text01"] : orders.Message, Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text04"]);
            return;
        }

        // Set by the first row button clicked and read after the dialog closes. It stays null when
        // the user just closes the list, and then the method returns without fetching anything.
        string? selectedOrderId = null;
        ContentDialog? historyDialog = null;
        var content = new StackPanel { Width = 600, Margin = new Thickness(0, 4, 0, 0) };
        // An empty list shows a single centered message in place of rows, and the dialog still
        // opens so the user sees it.
        if (orders.Data.Items.Count == 0)
        {
            content.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentOrderHistoryAsync.Text02"], Margin = new Thickness(4, 18, 4, 18), Opacity = 0.7, TextAlignment = TextAlignment.Center });
        }
        else
        {
            foreach (var order in orders.Data.Items)
            {
                var row = new System.Windows.Controls.Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel();
                left.Children.Add(new TextBlock { Text = order.ProductName, FontWeight = FontWeights.SemiBold });
                // The detail line formats the creation time in local time, the localized channel
                // name and the order id as p0, p1 and p2.
                left.Children.Add(new TextBlock
                {
                    Margin = new Thickness(0, 4, 0, 0),
                    Text = Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowPaymentOrderHistoryAsync.Text03", ("p0", order.CreatedAt.ToLocalTime()), ("p1", PaymentChannelName(order.PayType)), ("p2", order.OrderId)),
                    FontSize = 11, Opacity = 0.62, TextWrapping = TextWrapping.Wrap
                });
                row.Children.Add(left);

                var right = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
                // The price is shown as given, prefixed with "¥", with no number formatting.
                right.Children.Add(new TextBlock { Text = "¥" + order.Price, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });
                right.Children.Add(new TextBlock { Margin = new Thickness(0, 4, 0, 0), Text = PaymentStatusName(order.Status), FontSize = 11, Opacity = 0.72, HorizontalAlignment = HorizontalAlignment.Right });
                // The caption depends on whether the order can still be paid, such as a pending
                // order with a QR code that has not expired. Both captions run the same click
                // handler.
                var actionButton = new Wpf.Ui.Controls.Button
                {
                    Content = CanContinuePayment(order, DateTime.UtcNow) ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentOrderHistoryAsync.Text04"] : Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentOrderHistoryAsync.Text05"],
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Appearance = ControlAppearance.Secondary
                };
                actionButton.Click += (_, _) =>
                {
                    // Ignores clicks after the first so a double click or a second row can't
                    // replace the chosen order while the dialog is closing.
                    if (selectedOrderId is not null) return;
                    selectedOrderId = order.OrderId;
                    historyDialog?.Hide(ContentDialogResult.None);
                };
                right.Children.Add(actionButton);
                System.Windows.Controls.Grid.SetColumn(right, 1);
                row.Children.Add(right);

                content.Children.Add(new Border { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), BorderBrush = ResourceBrush("CardStrokeColorDefaultBrush", Brushes.LightGray), Child = row });
            }
        }

        historyDialog = new ContentDialog
        {
            Title = Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text04"],
            Content = new ScrollViewer { Content = content, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]
        };
        await _dialogService.ShowAsync(historyDialog, CancellationToken.None);
        if (selectedOrderId is null) return;
        // The order is fetched again and not reused from the list, so ShowExistingPaymentAsync
        // judges the latest status and expiry.
        var detail = await accounts.GetPaymentAsync(selectedOrderId);
        if (detail.Success == false || detail.Data is null)
        {
            await Error(string.IsNullOrWhiteSpace(detail.Message) ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentOrderHistoryAsync.Text06"] : detail.Message, Localization.LocalizationService.Current["Ui.AppDialogService.ShowMemberCenterAsync.Text04"]);
            return;
        }
        await ShowExistingPaymentAsync(accounts, detail.Data);
    }

    /// <summary>
    /// Maps the stored pay type to a display name. Any value other than "alipay" and "native", null
    /// included, gets the Text03 fallback.
    /// </summary>
    private static string PaymentChannelName(string? payType) => payType switch
    {
        "alipay" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentChannelName.Text01"],
        "native" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentChannelName.Text02"],
        _ => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentChannelName.Text03"]
    };

    /// <summary>
    /// Maps each known order status to localized text, with a fallback for null or unknown values.
    /// ShowExistingPaymentAsync also uses it for the final status in the polling loop.
    /// </summary>
    private static string PaymentStatusName(string? status) => status switch
    {
        "creating" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text01"],
        "pending" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text02"],
        "paid" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text03"],
        "fulfilled" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text04"],
        "create_failed" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text05"],
        "expired" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text06"],
        "refund_pending" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text07"],
        "refunded" => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text08"],
        _ => Localization.LocalizationService.Current["Ui.AppDialogService.PaymentStatusName.Text09"]
    };

    /// <summary>
    /// Builds one point-package button. The click handler closes the caller's dialog first, then
    /// starts the payment flow for productCode. The payment dialog's product name is the localized
    /// Text03 formatted with the point count.
    /// </summary>
    private Wpf.Ui.Controls.Button CreatePointPackageButton(string productCode, int points, string price, Action beforePurchase, bool emphasized = false)
    {
        var button = new Wpf.Ui.Controls.Button
        {
            MinHeight = 40,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = Localization.LocalizationService.Current.Format("Ui.AppDialogService.CreatePointPackageButton.Text01", ("p0", points), ("p1", price)),
            ToolTip = Localization.LocalizationService.Current.Format("Ui.AppDialogService.CreatePointPackageButton.Text02", ("p0", points)),
            FontWeight = FontWeights.SemiBold
        };
        // Only the emphasized package (the 500-point one in the member center) gets the primary
        // appearance.
        button.Appearance = emphasized ? ControlAppearance.Primary : ControlAppearance.Secondary;
        button.Click += async (_, _) =>
        {
            // Hides the member center before the payment dialog is shown.
            beforePurchase();
            // Task.Yield returns control to the UI dispatcher once, so the hide can be processed
            // before ShowPaymentAsync asks the same dialog service to show another dialog.
            await Task.Yield();
            await ShowPaymentAsync(productCode, Localization.LocalizationService.Current.Format("Ui.AppDialogService.CreatePointPackageButton.Text03", ("p0", points)));
        };
        return button;
    }

    /// <summary>
    /// Builds the card at the top of the member center in three columns: an accent crown mark of
    /// fixed width, the tier title and status in the star column, and the metric pills on the
    /// right.
    /// </summary>
    private static Border BuildMemberSummaryCard(AccountSnapshot account, IReadOnlyCollection<string> statusParts)
    {
        var entitlement = account.Entitlement;
        var content = new System.Windows.Controls.Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mark = new Border
        {
            Width = 52,
            Height = 52,
            Margin = new Thickness(0, 0, 14, 0),
            CornerRadius = new CornerRadius(16),
            Background = ResourceBrush("AccentFillColorSecondaryBrush", Brushes.RoyalBlue),
            Child = new SymbolIcon(SymbolRegular.Crown24, 14) { FontSize = 27, Foreground = Brushes.White }
        };
        content.Children.Add(mark);

        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text01"], FontSize = 11, Opacity = 0.65 });
        title.Children.Add(new TextBlock
        {
            Text = TierDisplayName(entitlement.Tier),
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0)
        });
        title.Children.Add(new TextBlock
        {
            Text = statusParts.Count > 0 ? string.Join(" · ", statusParts) : Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text02"],
            FontSize = 11,
            Opacity = 0.68,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        System.Windows.Controls.Grid.SetColumn(title, 1);
        content.Children.Add(title);

        var metrics = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        metrics.Children.Add(CreateMetricPill(Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text03"], Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildMemberSummaryCard.Text04", ("p0", account.Points.Balance))));
        // The XfyunPromotion pill appears only when Granted is above zero and shows Remaining
        // against Granted. With Granted 0 the card has two pills, otherwise three.
        if (account.XfyunPromotion.Granted > 0)
            metrics.Children.Add(CreateMetricPill(Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text05"], Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildMemberSummaryCard.Text06", ("p0", account.XfyunPromotion.Remaining), ("p1", account.XfyunPromotion.Granted)), new Thickness(0, 6, 0, 0)));
        metrics.Children.Add(CreateMetricPill(Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text07"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text08"], new Thickness(0, 6, 0, 0)));
        System.Windows.Controls.Grid.SetColumn(metrics, 2);
        content.Children.Add(metrics);

        return new Border
        {
            Padding = new Thickness(18, 16, 18, 16),
            CornerRadius = new CornerRadius(12),
            Background = ResourceBrush("SubtleFillColorSecondaryBrush", Brushes.Gainsboro),
            BorderBrush = ResourceBrush("CardStrokeColorDefaultBrush", Brushes.LightGray),
            BorderThickness = new Thickness(1),
            Child = content
        };
    }

    /// <summary>
    /// A small rounded label-and-value chip. A null margin becomes zero, so only the first pill in
    /// the summary card sits flush and later pills pass a 6-pixel top margin.
    /// </summary>
    private static Border CreateMetricPill(string label, string value, Thickness? margin = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = label, FontSize = 11, Opacity = 0.62, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = value, Margin = new Thickness(8, 0, 0, 0), FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            Margin = margin ?? new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
            CornerRadius = new CornerRadius(12),
            Background = ResourceBrush("CardBackgroundFillColorDefaultBrush", Brushes.White),
            Child = content
        };
    }

    /// <summary>
    /// Lays out the free, standard and professional cards in columns 0, 2 and 4 of a five-column
    /// grid. Columns 1 and 3 are fixed 10-pixel gutters.
    /// </summary>
    private System.Windows.Controls.Grid BuildPlanCards(string? currentTier, Action beforePurchase)
    {
        var grid = new System.Windows.Controls.Grid();
        for (var i = 0; i < 5; i++)
        {
            grid.ColumnDefinitions.Add(i % 2 == 0 ? new ColumnDefinition() : new ColumnDefinition { Width = new GridLength(10) });
        }
        // Limits come from TierPlanCatalog, so the numbers on the cards change with the catalog
        // and not with this code. The tier key strings must match the keys the catalog accepts.
        var freeLimits = TierPlanCatalog.LimitsFor("free");
        var standardLimits = TierPlanCatalog.LimitsFor("standard");
        var professionalLimits = TierPlanCatalog.LimitsFor("professional");
        var free = CreatePlanCard(
            "free",
            Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text01"],
            "¥0",
            Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text02"],
            [
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text03", ("p0", freeLimits.Templates)),
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text04", ("p0", freeLimits.RegularBatchImages)),
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text05", ("p0", freeLimits.TemplateBatchImages)),
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text06", ("p0", freeLimits.Parallelism)),
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text07"],
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text08"],
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text09", ("p0", TierPlanCatalog.DeviceLimitFor("free"))),
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text10"]
            ],
            currentTier,
            beforePurchase);
        var standard = CreatePlanCard(
            "standard",
            Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text11"],
            "¥99",
            Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text12"],
            [
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text03", ("p0", standardLimits.Templates)),
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text04", ("p0", standardLimits.RegularBatchImages)),
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text05", ("p0", standardLimits.TemplateBatchImages)),
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text06", ("p0", standardLimits.Parallelism)),
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text13"],
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text14"],
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text09", ("p0", TierPlanCatalog.DeviceLimitFor("standard"))),
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text15"]
            ],
            currentTier,
            beforePurchase);
        // The professional card has its own feature list: its template limit goes through
        // FormatLimit, so a null limit shows the localized fallback text and not a number. It is
        // the only card marked recommended.
        var pro = CreatePlanCard(
            "professional",
            Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text16"],
            "¥199",
            Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text17"],
            [
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text18", ("p0", FormatLimit(professionalLimits.Templates, Localization.LocalizationService.Current["Units.Items"]))),
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text19"],
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text06", ("p0", professionalLimits.Parallelism)),
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text13"],
                Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text20"],
                Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildPlanCards.Text09", ("p0", TierPlanCatalog.DeviceLimitFor("professional")))
            ],
            currentTier,
            beforePurchase,
            recommended: true);
        System.Windows.Controls.Grid.SetColumn(free, 0);
        System.Windows.Controls.Grid.SetColumn(standard, 2);
        System.Windows.Controls.Grid.SetColumn(pro, 4);
        grid.Children.Add(free);
        grid.Children.Add(standard);
        grid.Children.Add(pro);
        return grid;
    }

    /// <summary>
    /// Builds one plan card in five rows: header with an optional badge, price, description, the
    /// feature list in the star row that absorbs extra height, and the action button. The current
    /// tier matches case-insensitively here, while the comparison table below uses a plain ==
    /// comparison.
    /// </summary>
    private Border CreatePlanCard(string tier, string name, string price, string description, IReadOnlyList<string> features, string? currentTier, Action beforePurchase, bool recommended = false)
    {
        var current = string.Equals(tier, currentTier, StringComparison.OrdinalIgnoreCase);
        var content = new System.Windows.Controls.Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition());
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new System.Windows.Controls.Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeights.SemiBold });
        // One badge at most: when the card is both current and recommended, the current-plan badge
        // and accent colors are used.
        if (current || recommended)
        {
            var badge = new Border
            {
                Padding = new Thickness(7, 2, 7, 2),
                CornerRadius = new CornerRadius(8),
                Background = current
                    ? ResourceBrush("AccentFillColorSecondaryBrush", Brushes.RoyalBlue)
                    : new SolidColorBrush(Color.FromRgb(255, 236, 194)),
                Child = new TextBlock
                {
                    Text = current ? Localization.LocalizationService.Current["Ui.AppDialogService.CreatePlanCard.Text01"] : Localization.LocalizationService.Current["Ui.AppDialogService.CreatePlanCard.Text02"],
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = current ? Brushes.White : new SolidColorBrush(Color.FromRgb(132, 76, 0))
                }
            };
            System.Windows.Controls.Grid.SetColumn(badge, 1);
            header.Children.Add(badge);
        }
        System.Windows.Controls.Grid.SetRow(header, 0);
        content.Children.Add(header);

        var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        priceRow.Children.Add(new TextBlock { Text = price, FontSize = 24, FontWeight = FontWeights.SemiBold });
        // The free plan gets an empty suffix after its price. The other plans get the localized
        // Text03 suffix.
        priceRow.Children.Add(new TextBlock { Text = tier == "free" ? "" : Localization.LocalizationService.Current["Ui.AppDialogService.CreatePlanCard.Text03"], FontSize = 11, Opacity = 0.62, Margin = new Thickness(5, 0, 0, 3), VerticalAlignment = VerticalAlignment.Bottom });
        System.Windows.Controls.Grid.SetRow(priceRow, 1);
        content.Children.Add(priceRow);

        var descriptionText = new TextBlock { Text = description, FontSize = 11, Opacity = 0.65, Margin = new Thickness(0, 2, 0, 12) };
        System.Windows.Controls.Grid.SetRow(descriptionText, 2);
        content.Children.Add(descriptionText);

        var list = new StackPanel();
        foreach (var item in features) list.Children.Add(CreatePlanFeature(item));
        System.Windows.Controls.Grid.SetRow(list, 3);
        content.Children.Add(list);

        Wpf.Ui.Controls.Button action;
        // The free plan never offers a purchase: its button is always disabled, and its caption
        // only shows whether it is the current tier.
        if (tier == "free")
        {
            action = new Wpf.Ui.Controls.Button
            {
                Content = current ? Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text01"] : Localization.LocalizationService.Current["Ui.AppDialogService.CreatePlanCard.Text04"],
                ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.CreatePlanCard.Text05"],
                IsEnabled = false,
                MinHeight = 36,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
        }
        else
        {
            var label = tier == "standard"
                ? Localization.LocalizationService.Current["Ui.AppDialogService.CreatePlanCard.Text06"]
                : Localization.LocalizationService.Current["Ui.AppDialogService.CreatePlanCard.Text07"];
            // Paid plans get their button from CreatePurchaseButton, which compares tier ranks to
            // decide whether it is enabled.
            action = CreatePurchaseButton(tier, label, currentTier, beforePurchase, recommended);
        }
        action.Margin = new Thickness(0, 14, 0, 0);
        System.Windows.Controls.Grid.SetRow(action, 4);
        content.Children.Add(action);

        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            BorderBrush = current
                ? ResourceBrush("AccentFillColorDefaultBrush", Brushes.DodgerBlue)
                : recommended
                    ? new SolidColorBrush(Color.FromRgb(232, 169, 42))
                    : ResourceBrush("CardStrokeColorDefaultBrush", Brushes.LightGray),
            BorderThickness = new Thickness(current || recommended ? 1.5 : 1),
            Background = current
                ? ResourceBrush("SubtleFillColorSecondaryBrush", Brushes.WhiteSmoke)
                : ResourceBrush("CardBackgroundFillColorDefaultBrush", Brushes.White),
            Child = content
        };
    }

    /// <summary>
    /// One feature line: a checkmark icon in an auto column and the text wrapping in the star
    /// column.
    /// </summary>
    private static System.Windows.Controls.Grid CreatePlanFeature(string text)
    {
        var row = new System.Windows.Controls.Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var icon = new SymbolIcon(SymbolRegular.CheckmarkCircle16, 14, filled: false)
        {
            Margin = new Thickness(0, 1, 7, 0),
            FontSize = 13,
            Foreground = ResourceBrush("SystemFillColorSuccessBrush", Brushes.SeaGreen),
            VerticalAlignment = VerticalAlignment.Top
        };
        row.Children.Add(icon);
        var textBlock = new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        System.Windows.Controls.Grid.SetColumn(textBlock, 1);
        row.Children.Add(textBlock);
        return row;
    }

    /// <summary>
    /// Shows the account summary and returns true only when the primary button was pressed. That
    /// button has text only when devices holds at least one item; otherwise its text is empty.
    /// Closing the dialog, or leaving it through the membership button, returns false.
    /// </summary>
    public async Task<bool> ShowAccountCenterAsync(AccountSnapshot account, UserInfo user, DeviceListSnapshot? devices = null)
    {
        var content = new StackPanel { Width = 420, Margin = new Thickness(0, 6, 0, 0) };
        content.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(user.UserName) ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text01"] : user.UserName, FontSize = 20, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = user.Email, Opacity = 0.68, Margin = new Thickness(0, 4, 0, 16) });
        var card = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(8),
            Background = ResourceBrush("SubtleFillColorSecondaryBrush", Brushes.Gainsboro)
        };
        var panel = new StackPanel();
        // The public id from the account snapshot takes precedence, and the one on the user info
        // is used only when the snapshot's id is blank.
        var publicId = string.IsNullOrWhiteSpace(account.User.PublicId) ? user.PublicId : account.User.PublicId;
        panel.Children.Add(CreateAccountRow(Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text02"], string.IsNullOrWhiteSpace(publicId) ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text03"] : publicId!));
        var copyButton = new Wpf.Ui.Controls.Button
        {
            Content = Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text04"],
            ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text05"],
            IsEnabled = !string.IsNullOrWhiteSpace(publicId),
            Margin = new Thickness(0, 4, 0, 8)
        };
        var copyStatus = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        copyButton.Click += (_, _) =>
        {
            // Clipboard.SetText throws COMException when the system clipboard can't be opened. The
            // error text is shown in the dialog, and the exception is not propagated.
            try
            {
                Clipboard.SetText(publicId!);
                copyStatus.Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text06"];
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                copyStatus.Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text07"];
            }
        };
        panel.Children.Add(copyButton);
        panel.Children.Add(copyStatus);
        panel.Children.Add(CreateAccountRow(Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text08"], TierDisplayName(account.Entitlement.Tier)));
        panel.Children.Add(CreateAccountRow(Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text03"], Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildMemberSummaryCard.Text04", ("p0", account.Points.Balance))));
        if (account.XfyunPromotion.Granted > 0)
            panel.Children.Add(CreateAccountRow(Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text05"], Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowAccountCenterAsync.Text09", ("p0", account.XfyunPromotion.Remaining), ("p1", account.XfyunPromotion.Granted)) + Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowAccountCenterAsync.Text10", ("p0", account.XfyunPromotion.EndsAt.ToLocalTime()))));
        panel.Children.Add(CreateAccountRow(Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text11"], FormatByokCapability(account.Entitlement.Capabilities)));
        // The devices row is shown only when a device list was passed. It shows the active count,
        // the limit and the self-unbinds left this month.
        if (devices is not null)
            panel.Children.Add(CreateAccountRow(Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text12"], Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowAccountCenterAsync.Text13", ("p0", devices.ActiveCount), ("p1", devices.Limit), ("p2", devices.SelfUnbindRemainingThisMonth))));
        card.Child = panel;
        content.Children.Add(card);

        ContentDialog? accountDialog = new ContentDialog
        {
            Title = Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text14"],
            Content = content,
            PrimaryButtonText = devices is { Items.Count: > 0 } ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text15"] : string.Empty,
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]
        };
        var membershipButton = new Wpf.Ui.Controls.Button
        {
            Content = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text02"],
            ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text16"],
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 38,
            Appearance = ControlAppearance.Primary
        };
        // Hides the account dialog, which makes its ShowAsync return None, and then opens the
        // member center with the same snapshot without fetching it again.
        membershipButton.Click += async (_, _) =>
        {
            accountDialog.Hide(ContentDialogResult.None);
            await ShowMemberCenterAsync(account);
        };
        content.Children.Add(membershipButton);
        content.Children.Add(new TextBlock { Margin = new Thickness(0, 14, 0, 0), Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text17"], FontSize = 11, Opacity = 0.62, TextWrapping = TextWrapping.Wrap });
        return await _dialogService.ShowAsync(accountDialog, CancellationToken.None) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Checks the redeem policy itself, so every entry point (recharge prompt, member center, other
    /// callers) is gated the same way. When blocked, only an info dialog with the policy message is
    /// shown.
    /// </summary>
    public async Task ShowRedeemDialogAsync()
    {
        var clientConfig = await App.Services.GetRequiredService<Services.Auth.AccountContractService>().GetClientConfigAsync();
        var blocked = ClientPurchasePolicy.Check(clientConfig, Services.Auth.AccountContractService.CurrentClientVersion, redeem: true, pointsPurchase: false);
        if (blocked is not null)
        {
            await Info(blocked, Localization.LocalizationService.Current["Ui.AppDialogService.ShowRedeemDialogAsync.Text01"]);
            return;
        }

        // The dialog reads and writes state on the resolved UserPanelViewModel. If none is
        // registered, nothing is shown and the method returns quietly.
        var viewModel = App.Services.GetService<UserPanelViewModel>();
        if (viewModel is null) return;
        var content = new StackPanel { Width = 420, Margin = new Thickness(0, 6, 0, 0) };
        content.Children.Add(new TextBlock
        {
            Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowRedeemDialogAsync.Text02"],
            FontSize = 12,
            Opacity = 0.68,
            TextWrapping = TextWrapping.Wrap
        });

        var codeBox = new Wpf.Ui.Controls.TextBox
        {
            ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.ShowRedeemDialogAsync.Text03"],
            Margin = new Thickness(0, 14, 0, 0),
            MaxLength = 64,
            PlaceholderText = "SG-XXXXXXXX-XXXXXXXX-XXXXXXXX"
        };
        // TwoWay with PropertyChanged pushes each keystroke to RedeemCode, so RedeemCommand sees
        // the current text without the box losing focus.
        codeBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, new System.Windows.Data.Binding(nameof(UserPanelViewModel.RedeemCode))
        {
            Source = viewModel,
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
        });
        content.Children.Add(codeBox);

        var statusText = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        // Status text, button caption and command are one-way bindings from the view model, so the
        // redeem result shows while the dialog stays open.
        statusText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(UserPanelViewModel.RedeemStatusText))
        {
            Source = viewModel
        });
        content.Children.Add(statusText);

        var redeemButton = new Wpf.Ui.Controls.Button
        {
            ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.ShowRedeemDialogAsync.Text04"],
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 38,
            Appearance = ControlAppearance.Primary
        };
        redeemButton.SetBinding(System.Windows.Controls.Button.ContentProperty, new System.Windows.Data.Binding(nameof(UserPanelViewModel.RedeemButtonText))
        {
            Source = viewModel
        });
        redeemButton.SetBinding(System.Windows.Controls.Button.CommandProperty, new System.Windows.Data.Binding(nameof(UserPanelViewModel.RedeemCommand))
        {
            Source = viewModel
        });
        content.Children.Add(redeemButton);

        await _dialogService.ShowAsync(new ContentDialog
        {
            Title = Localization.LocalizationService.Current["Ui.AppDialogService.ShowRedeemDialogAsync.Text05"],
            Content = content,
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]
        }, CancellationToken.None);
    }

    /// <summary>
    /// Returns the device the user picked to unbind, or null when there is nothing to pick, when
    /// the user cancels or when no unbinds are left.
    /// </summary>
    public async Task<DeviceSnapshot?> SelectDeviceToUnbindAsync(DeviceListSnapshot devices)
    {
        // An empty device list shows an info dialog and returns null without showing the selector.
        if (devices.Items.Count == 0) { await Info(Localization.LocalizationService.Current["Ui.AppDialogService.SelectDeviceToUnbindAsync.Text01"], Localization.LocalizationService.Current["Ui.AppDialogService.SelectDeviceToUnbindAsync.Text02"]); return null; }
        var selector = new System.Windows.Controls.ComboBox
        {
            ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.SelectDeviceToUnbindAsync.Text03"],
            ItemsSource = devices.Items,
            DisplayMemberPath = nameof(DeviceSnapshot.DisplayName),
            SelectedIndex = 0,
            MinWidth = 360,
            Margin = new Thickness(0, 8, 0, 12)
        };
        var content = new StackPanel { Width = 420 };
        content.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current.Format("Ui.AppDialogService.SelectDeviceToUnbindAsync.Text04", ("p0", devices.ActiveCount), ("p1", devices.Limit), ("p2", devices.SelfUnbindRemainingThisMonth)), TextWrapping = TextWrapping.Wrap });
        content.Children.Add(selector);
        content.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current["Ui.AppDialogService.SelectDeviceToUnbindAsync.Text05"], FontSize = 11, Opacity = 0.65, TextWrapping = TextWrapping.Wrap });
        var result = await _dialogService.ShowAsync(new ContentDialog
        {
            Title = Localization.LocalizationService.Current["Ui.AppDialogService.SelectDeviceToUnbindAsync.Text02"],
            Content = content,
            PrimaryButtonText = devices.SelfUnbindRemainingThisMonth > 0 ? Localization.LocalizationService.Current["Ui.AppDialogService.SelectDeviceToUnbindAsync.Text06"] : string.Empty,
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]
        }, CancellationToken.None);
        // The as cast yields null if the selected item isn't a DeviceSnapshot.
        return result == ContentDialogResult.Primary ? selector.SelectedItem as DeviceSnapshot : null;
    }

    /// <summary>
    /// Builds the comparison table with one header row and one row per tuple below. Each tuple is
    /// label, free, standard, professional, placed in columns 0 to 3. Nine tuples give ten grid
    /// rows.
    /// </summary>
    private static System.Windows.Controls.Grid BuildPlanComparison(string? currentTier)
    {
        var free = TierPlanCatalog.LimitsFor("free");
        var standard = TierPlanCatalog.LimitsFor("standard");
        var professional = TierPlanCatalog.LimitsFor("professional");
        var rows = new[]
        {
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text01"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text02"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text03"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text04"]),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text05"], FormatLimit(free.Templates, Localization.LocalizationService.Current["Units.Items"]), FormatLimit(standard.Templates, Localization.LocalizationService.Current["Units.Items"]), FormatLimit(professional.Templates, Localization.LocalizationService.Current["Units.Items"])),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text06"], FormatLimit(free.TemplateBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"]), FormatLimit(standard.TemplateBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"]), FormatLimit(professional.TemplateBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"])),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text08"], FormatLimit(free.RegularBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"]), FormatLimit(standard.RegularBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"]), FormatLimit(professional.RegularBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"])),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text09"], free.Parallelism.ToString(), standard.Parallelism.ToString(), professional.Parallelism.ToString()),
            (Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text11"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text10"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text11"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text11"]),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text12"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text13"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text14"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text15"]),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text16"], TierPlanCatalog.DeviceLimitFor("free").ToString(), TierPlanCatalog.DeviceLimitFor("standard").ToString(), TierPlanCatalog.DeviceLimitFor("professional").ToString()),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text17"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text18"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text19"], Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text20"])
        };
        var grid = new System.Windows.Controls.Grid();
        // The label column has a fixed 126-pixel width, and the three tier columns share the rest
        // evenly.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(126) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        AddPlanCell(grid, 0, 0, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text21"], isHeader: true, isCurrent: false);
        // isCurrent uses plain == against the raw tier string, so a tier with different casing
        // highlights no column here even though CreatePlanCard matches it.
        AddPlanCell(grid, 0, 1, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text01"], isHeader: true, isCurrent: currentTier == "free");
        AddPlanCell(grid, 0, 2, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text11"], isHeader: true, isCurrent: currentTier == "standard");
        AddPlanCell(grid, 0, 3, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text16"], isHeader: true, isCurrent: currentTier == "professional");

        for (var row = 0; row < rows.Length; row++)
        {
            var source = rows[row];
            // Grid row 0 holds the headers, so data tuple i goes to grid row i + 1.
            var gridRow = row + 1;
            AddPlanCell(grid, gridRow, 0, source.Item1, isHeader: false, isCurrent: false);
            AddPlanCell(grid, gridRow, 1, source.Item2, isHeader: false, isCurrent: currentTier == "free");
            AddPlanCell(grid, gridRow, 2, source.Item3, isHeader: false, isCurrent: currentTier == "standard");
            AddPlanCell(grid, gridRow, 3, source.Item4, isHeader: false, isCurrent: currentTier == "professional");
        }

        return grid;
    }

    /// <summary>
    /// Adds one bordered cell. The grid's rows are created on demand: the loop adds Auto rows until
    /// the index exists, so callers never define rows. A call for row 3 on an empty grid adds rows
    /// 0 to 3.
    /// </summary>
    private static void AddPlanCell(System.Windows.Controls.Grid grid, int row, int column, string text, bool isHeader, bool isCurrent)
    {
        while (grid.RowDefinitions.Count <= row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var border = new Border
        {
            Padding = new Thickness(10, isHeader ? 10 : 8, 10, isHeader ? 10 : 8),
            BorderBrush = ResourceBrush(isCurrent ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush", isCurrent ? Brushes.DodgerBlue : Brushes.LightGray),
            BorderThickness = new Thickness(isCurrent ? 1.5 : 0.5),
            Background = isCurrent ? ResourceBrush("SubtleFillColorSecondaryBrush", Brushes.WhiteSmoke) : Brushes.Transparent,
            Child = new TextBlock
            {
                Text = isCurrent && isHeader ? Localization.LocalizationService.Current.Format("Ui.AppDialogService.AddPlanCell.Text01", ("p0", text)) : text,
                FontWeight = isHeader || column == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            }
        };
        System.Windows.Controls.Grid.SetRow(border, row);
        System.Windows.Controls.Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Ranks give the purchase rule: professional is 2, standard is 1, and a current tier of null,
    /// "free" or any other value is 0. Buying is possible only when the target rank is higher. For
    /// example, a standard user sees professional enabled (2 &gt; 1) and standard disabled with the
    /// "current" caption (1 == 1). A professional user sees standard disabled with the Text02
    /// caption (1 &lt; 2).
    /// </summary>
    private Wpf.Ui.Controls.Button CreatePurchaseButton(string tier, string label, string? currentTier, Action beforePurchase, bool emphasized = false)
    {
        // Any tier other than "professional" counts as rank 1, so this method must only be called
        // for the standard and professional plans.
        var targetRank = tier == "professional" ? 2 : 1;
        var currentRank = currentTier == "professional" ? 2 : currentTier == "standard" ? 1 : 0;
        var available = targetRank > currentRank;
        var button = new Wpf.Ui.Controls.Button
        {
            MinHeight = 36,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = targetRank == currentRank
                ? Localization.LocalizationService.Current.Format("Ui.AppDialogService.CreatePurchaseButton.Text01", ("p0", TierDisplayName(tier)))
                : targetRank < currentRank
                    ? Localization.LocalizationService.Current["Ui.AppDialogService.CreatePurchaseButton.Text02"]
                    : label,
            IsEnabled = available,
            ToolTip = available
                ? Localization.LocalizationService.Current.Format("Ui.AppDialogService.CreatePurchaseButton.Text03", ("p0", TierDisplayName(tier)))
                : Localization.LocalizationService.Current["Ui.AppDialogService.CreatePurchaseButton.Text04"],
            FontWeight = FontWeights.SemiBold
        };
        // Primary appearance only when the button is emphasized and also available, so a disabled
        // recommended plan doesn't stand out.
        button.Appearance = emphasized && available ? ControlAppearance.Primary : ControlAppearance.Secondary;
        button.Click += async (_, _) =>
        {
            // As with point packages, hide the member center and yield once before the payment
            // dialog opens.
            beforePurchase();
            await Task.Yield();
            // The product code depends only on whether the tier is professional. Any other tier
            // buys the standard license.
            await ShowPaymentAsync(tier == "professional" ? "license.professional" : "license.standard", TierDisplayName(tier));
        };
        return button;
    }

    /// <summary>
    /// Confirms the purchase and creates the order. The user picks a channel and must tick the
    /// policy box; the order is then created and passed to ShowExistingPaymentAsync for the QR code
    /// and polling. Without the account service, only an error dialog is shown.
    /// </summary>
    private async Task ShowPaymentAsync(string productCode, string productName)
    {
        var accounts = App.Services.GetService<Services.Auth.AccountContractService>();
        if (accounts is null) { await Error(Localization.LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text01"], Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text01"]); return; }
        var channel = new System.Windows.Controls.ComboBox
        {
            ToolTip = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text02"],
            ItemsSource = new[] { Localization.LocalizationService.Current["Ui.AppDialogService.PaymentChannelName.Text02"], Localization.LocalizationService.Current["Ui.AppDialogService.PaymentChannelName.Text01"] },
            SelectedIndex = 0,
            MinWidth = 280,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var content = new StackPanel { Width = 360 };
        content.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowPaymentAsync.Text03", ("p0", productName)), TextWrapping = TextWrapping.Wrap });
        content.Children.Add(channel);
        content.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text04"], FontSize = 11, Opacity = 0.66, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        var agreementText = new TextBlock { Margin = new Thickness(10), Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text06"] + Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text07"] + Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text08"] + Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text09"] + Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text10"] + Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text11"], FontSize = 11, TextWrapping = TextWrapping.Wrap };
        var agreementScroll = new ScrollViewer { Content = agreementText, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var agreement = new Expander { Header = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text05"], Margin = new Thickness(0, 12, 0, 0), Content = agreementScroll };
        content.Children.Add(agreement);
        var policyAccepted = new System.Windows.Controls.CheckBox { Margin = new Thickness(0, 14, 0, 0), Content = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text12"] };
        content.Children.Add(policyAccepted);
        var go = await _dialogService.ShowAsync(new ContentDialog { Title = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text13"], Content = content, PrimaryButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text14"], CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Confirm.Text02"] }, CancellationToken.None);
        if (go != ContentDialogResult.Primary) return;
        // The checkbox is checked only after the dialog closes. Pressing primary without ticking
        // it shows an error and ends the flow, and the user must start again. != true also rejects
        // a null (indeterminate) state.
        if (policyAccepted.IsChecked != true)
        {
            await Error(Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text15"], Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text16"]);
            return;
        }
        // Index 1 maps to "alipay"; any other index, including the default 0, maps to "native".
        var payType = channel.SelectedIndex == 1 ? "alipay" : "native";
        // Each confirmed attempt sends a new GUID in the hyphenated "D" format as the third
        // argument, so two separate attempts never share that value.
        var order = await accounts.CreatePaymentAsync(productCode, payType, Guid.NewGuid().ToString("D"));
        // An order without a QR payload counts as a failure too, since the next dialog has nothing
        // to scan.
        if (!order.Success || order.Data is null || string.IsNullOrWhiteSpace(order.Data.Qr)) { await Error(string.IsNullOrWhiteSpace(order.Message) ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text17"] : order.Message, Localization.LocalizationService.Current["Ui.AppDialogService.ShowPaymentAsync.Text01"]); return; }
        await ShowExistingPaymentAsync(accounts, order.Data);
    }

    /// <summary>
    /// An order can still be paid only when it is "pending", has a non-blank QR payload and has an
    /// expiry later than nowUtc. A null ExpiresAt returns false. Example: expiry 10:00 and now
    /// 09:59 gives true; at 10:00 the strict &gt; gives false.
    /// </summary>
    private static bool CanContinuePayment(PaymentOrderSnapshot order, DateTime nowUtc) =>
        order.Status == "pending" &&
        !string.IsNullOrWhiteSpace(order.Qr) &&
        order.ExpiresAt is { } expiresAt &&
        expiresAt > nowUtc;

    /// <summary>
    /// Shows an order by its state. A "fulfilled" order gets a confirmation dialog. An order that
    /// is neither "paid" nor payable gets an explanation. A "paid" or payable order gets the QR
    /// dialog and polling. Both the order history and a new purchase pass through here, so both
    /// show orders the same way.
    /// </summary>
    private async Task ShowExistingPaymentAsync(Services.Auth.AccountContractService accounts, PaymentOrderSnapshot order)
    {
        if (order.Status == "fulfilled")
        {
            // Refreshes the account before reporting success. The result is not checked, since the
            // confirmation text comes from the order itself.
            await accounts.GetAccountAsync();
            await Info(Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowExistingPaymentAsync.Text01", ("p0", order.ProductName), ("p1", order.Price), ("p2", order.OrderId)), Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text02"]);
            return;
        }

        // Covers expired, failed, refunded and unknown states, and pending orders that have
        // expired or lack a QR code. A pending order gets the Text03 reason and every other state
        // gets Text04.
        if (order.Status != "paid" && !CanContinuePayment(order, DateTime.UtcNow))
        {
            var stateReason = order.Status == "pending"
                ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text03"]
                : Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text04"];
            await Info(Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowExistingPaymentAsync.Text05", ("p0", order.ProductName), ("p1", order.Price), ("p2", order.OrderId), ("p3", PaymentStatusName(order.Status)), ("p4", stateReason)), Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text02"]);
            return;
        }

        // A "paid" order shows the Text06 message. A pending one shows the channel name and price:
        // "alipay" gets its own name and every other pay type gets the Text08 name.
        var status = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            Text = order.Status == "paid"
                ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text06"]
                : Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowExistingPaymentAsync.Text07", ("p0", order.PayType == "alipay" ? Localization.LocalizationService.Current["Ui.AppDialogService.PaymentChannelName.Text01"] : Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text08"]), ("p1", order.Price)),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        var qrImage = new System.Windows.Controls.Image
        {
            Width = 260,
            Height = 260,
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = order.Status == "paid" ? Visibility.Collapsed : Visibility.Visible,
            Source = string.IsNullOrWhiteSpace(order.Qr) ? null : CreateQrImage(order.Qr)
        };
        var content = new StackPanel { Width = 380, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(qrImage);
        content.Children.Add(status);
        content.Children.Add(new TextBlock { Text = Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowExistingPaymentAsync.Text09", ("p0", order.OrderId)), Margin = new Thickness(0, 8, 0, 0), FontSize = 10, Opacity = 0.58, TextAlignment = TextAlignment.Center });
        var paymentDialog = new ContentDialog
        {
            Title = order.ProductName,
            Content = content,
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text10"]
        };
        using var cancellation = new CancellationTokenSource();
        // ShowAsync is started but not awaited, so the loop below can poll while the dialog stays
        // open.
        var showTask = _dialogService.ShowAsync(paymentDialog, cancellation.Token);
        var completed = false;
        // Each pass waits up to 3 seconds or until the dialog closes, whichever comes first. A
        // closed dialog or a completed order ends the loop.
        while (!showTask.IsCompleted && !completed)
        {
            var completionTask = await Task.WhenAny(showTask, Task.Delay(TimeSpan.FromSeconds(3)));
            if (completionTask == showTask) break;

            var latest = await accounts.GetPaymentAsync(order.OrderId);
            // A failed poll or missing data is skipped, and the next pass tries again after
            // another 3 seconds.
            if (!latest.Success || latest.Data is not { } latestOrder)
                continue;

            // On fulfillment the dialog is hidden and completed is set, which ends the loop and
            // leads to the account refresh after it.
            if (latestOrder.Status == "fulfilled")
            {
                completed = true;
                status.Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text11"];
                paymentDialog.Hide(ContentDialogResult.None);
            }
            else if (latestOrder.Status == "expired" || (latestOrder.Status == "pending" && !CanContinuePayment(latestOrder, DateTime.UtcNow)))
            {
                qrImage.Visibility = Visibility.Collapsed;
                status.Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text12"];
                break;
            }
            else if (latestOrder.Status == "paid")
            {
                qrImage.Visibility = Visibility.Collapsed;
                status.Text = Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text13"];
            }
            else if (latestOrder.Status is "refund_pending" or "refunded" or "create_failed")
            {
                qrImage.Visibility = Visibility.Collapsed;
                status.Text = PaymentStatusName(latestOrder.Status);
                break;
            }
        }
        // Waits for the dialog to close, whether the user closed it or the fulfilled branch hid
        // it, so the method never returns while the dialog is still shown.
        await showTask;
        if (completed)
        {
            // Shown only after a fulfillment seen by this poll. The message depends on whether the
            // account refresh succeeded, not on the order.
            var refreshed = await accounts.GetAccountAsync();
            await Info(refreshed.Success
                ? Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text14"]
                : Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text15"], Localization.LocalizationService.Current["Ui.AppDialogService.ShowExistingPaymentAsync.Text16"]);
        }
    }

    /// <summary>
    /// Renders the payload as a PNG QR code with error correction level Q at 12 pixels per module
    /// and with the quiet zone drawn. It then decodes the PNG into a WPF bitmap.
    /// </summary>
    private static BitmapImage CreateQrImage(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(12, true));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad makes the image read the whole stream during EndInit. This is required because
        // the using statements dispose the stream as soon as the method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only, so it can be shared across threads and needs no
        // change tracking.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A label-value line: muted label in the star column and semibold value right-aligned in the
    /// auto column.
    /// </summary>
    private static System.Windows.Controls.Grid CreateAccountRow(string label, string value)
    {
        var row = new System.Windows.Controls.Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = label, Opacity = 0.62 });
        var valueText = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold };
        System.Windows.Controls.Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        return row;
    }

    /// <summary>
    /// Looks up a theme brush by key. When there is no running Application, or the key is missing
    /// or holds something that isn't a Brush, the given fallback is used.
    /// </summary>
    private static System.Windows.Media.Brush ResourceBrush(string key, System.Windows.Media.Brush fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) is System.Windows.Media.Brush brush ? brush : fallback;

    /// <summary>
    /// Display name of a tier. Null, "free" and any unknown value all get the Text01 default name.
    /// </summary>
    private static string TierDisplayName(string? tier) => tier switch
    {
        "standard" => Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text11"],
        "professional" => Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text16"],
        _ => Localization.LocalizationService.Current["Ui.AppDialogService.TierDisplayName.Text01"]
    };

    /// <summary>
    /// Builds label-value pairs for the account's current limits and capabilities. The promotion
    /// row is added only when Granted is above zero, and the daily free-pool row only when the pool
    /// is available.
    /// </summary>
    private static IReadOnlyList<(string Label, string Value)> BuildEntitlementRows(AccountSnapshot account)
    {
        var entitlement = account.Entitlement;
        var limits = entitlement.Limits;
        var capabilities = entitlement.Capabilities;
        var rows = new List<(string Label, string Value)>
        {
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text05"], FormatLimit(limits.Templates, Localization.LocalizationService.Current["Units.Items"])),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text01"], FormatLimit(limits.TemplateBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"])),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text02"], FormatLimit(limits.RegularBatchImages, Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text07"])),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text03"], limits.Parallelism.ToString()),
            (Localization.LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text11"], FormatByokCapability(capabilities)),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text04"], capabilities.OfflineOcr ? Localization.LocalizationService.Current["Benefits.Included"] : Localization.LocalizationService.Current["Benefits.NotIncluded"]),
            (Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text03"], Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildMemberSummaryCard.Text04", ("p0", account.Points.Balance)))
        };
        if (account.XfyunPromotion.Granted > 0)
            rows.Add((Localization.LocalizationService.Current["Ui.AppDialogService.BuildMemberSummaryCard.Text05"], Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildEntitlementRows.Text05", ("p0", account.XfyunPromotion.Remaining), ("p1", account.XfyunPromotion.Granted)) + Localization.LocalizationService.Current.Format("Ui.AppDialogService.ShowAccountCenterAsync.Text10", ("p0", account.XfyunPromotion.EndsAt.ToLocalTime()))));
        if (account.FreePool.Available)
        {
            // Only counts present on the snapshot are listed and joined with " · ". When both are
            // null, the row shows the localized Text09 text instead of an empty value.
            var freeToday = new List<string>();
            if (account.FreePool.StandardRemainingToday is { } standard)
                freeToday.Add(Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildEntitlementRows.Text06", ("p0", standard)));
            if (account.FreePool.HighAccuracyRemainingToday is { } high)
                freeToday.Add(Localization.LocalizationService.Current.Format("Ui.AppDialogService.BuildEntitlementRows.Text07", ("p0", high)));
            rows.Add((Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text08"], freeToday.Count > 0 ? string.Join(" · ", freeToday) : Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text09"]));
        }
        return rows;
    }

    /// <summary>
    /// Three outcomes: BYOK off gives Text01. BYOK on but not multi-provider gives the same text as
    /// the comparison table's Text10 cell. Both on gives Text02.
    /// </summary>
    private static string FormatByokCapability(CapabilitySnapshot capabilities) =>
        !capabilities.Byok.Enabled
            ? Localization.LocalizationService.Current["Ui.AppDialogService.FormatByokCapability.Text01"]
            : !capabilities.MultiProviderByok
                ? Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanComparison.Text10"]
                : Localization.LocalizationService.Current["Ui.AppDialogService.FormatByokCapability.Text02"];

    /// <summary>
    /// A null limit becomes the localized Text01 fallback. Otherwise the number and unit are joined
    /// with one space, so 20 with unit "u" gives "20 u".
    /// </summary>
    private static string FormatLimit(int? value, string unit) => value is { } number ? $"{number} {unit}" : Localization.LocalizationService.Current["Ui.AppDialogService.FormatLimit.Text01"];

    /// <summary>
    /// Resolves both services with GetRequiredService, so construction throws if either is not
    /// registered.
    /// </summary>
    public AppDialogService()
    {
        _dialogService = App.Services.GetRequiredService<IContentDialogService>();
        _snackbarService = App.Services.GetRequiredService<ISnackbarService>();
    }

    /// <summary>
    /// The title defaults to null so an omitted title can be replaced by the localized default
    /// below. The same pattern holds in Success, Error and Confirm.
    /// </summary>
    public async Task Info(string message, string title = null!)
    {
        if (title == null)
            title = Localization.LocalizationService.Current["Ui.AppDialogService.Info.Text01"];
        await ShowDialog(title, message, SymbolRegular.Info24);
    }

    /// <summary>
    /// Shared body of Info, Success and Error: an icon in an auto column beside wrapping text, with
    /// a single close button that is styled as primary and is the default button.
    /// </summary>
    private async Task ShowDialog(string title, string message, SymbolRegular icon = SymbolRegular.Info24)
    {
        var content = new System.Windows.Controls.Grid { Margin = new Thickness(0, 8, 0, 0) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition());

        var iconElement = new SymbolIcon(icon, 14, filled: false) { FontSize = 20, VerticalAlignment = VerticalAlignment.Top };
        System.Windows.Controls.Grid.SetColumn(iconElement, 0);

        var textElement = new TextBlock { Text = message, Margin = new Thickness(12, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
        System.Windows.Controls.Grid.SetColumn(textElement, 1);

        content.Children.Add(iconElement);
        content.Children.Add(textElement);

        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = string.Empty,
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.ShowDialog.Text01"],
            CloseButtonAppearance = ControlAppearance.Primary,
            DefaultButton = ContentDialogButton.Close
        };

        await _dialogService.ShowAsync(dialog, CancellationToken.None);
    }

    public async Task Success(string message, string title = null!)
    {
        if (title == null)
            title = Localization.LocalizationService.Current["Ui.AppDialogService.Success.Text01"];
        await ShowDialog(title, message, SymbolRegular.CheckmarkCircle16);
    }

    public async Task Error(string message, string title = null!)
    {
        if (title == null)
            title = Localization.LocalizationService.Current["Ui.AppDialogService.Error.Text01"];
        await ShowDialog(title, message, SymbolRegular.ErrorCircle16);
    }

    /// <summary>
    /// Returns true only for the primary button. Closing the dialog any other way returns false.
    /// </summary>
    public async Task<bool> Confirm(string message, string title = null!)
    {
        if (title == null)
            title = Localization.LocalizationService.Current["Ui.AppDialogService.Confirm.Text01"];
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.ShowDialog.Text01"],
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Confirm.Text02"]
        };

        var result = await _dialogService.ShowAsync(dialog, CancellationToken.None);
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Three-button dialog that returns the raw result. Only null arguments are replaced by
    /// localized defaults, so a caller can pass string.Empty to get a button with no text, as
    /// OfferOcrRecoveryAsync does for its secondary button.
    /// </summary>
    public async Task<ContentDialogResult> Choose(string message, string? title = null, string? primary = null, string? secondary = null, string? close = null)
    {
        if (close == null)
            close = Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"];
        if (secondary == null)
            secondary = Localization.LocalizationService.Current["Ui.AppDialogService.Confirm.Text02"];
        if (primary == null)
            primary = Localization.LocalizationService.Current["Ui.AppDialogService.ShowDialog.Text01"];
        if (title == null)
            title = Localization.LocalizationService.Current["Ui.AppDialogService.Info.Text01"];

        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primary,
            SecondaryButtonText = secondary,
            CloseButtonText = close
        };

        return await _dialogService.ShowAsync(dialog, CancellationToken.None);
    }

    /// <summary>
    /// Explains why an action was denied and offers a next step. Allowed decisions show nothing.
    /// Logged-out users can open the login panel, the community edition gets the bare message, and
    /// other editions get the message with one more localized paragraph.
    /// </summary>
    public async Task OfferEntitlementAsync(EntitlementDecision decision)
    {
        if (decision.Allowed)
        {
            return;
        }

        // A null decision message is replaced by the localized Text01 default; an empty one is
        // kept.
        var message = decision.Message ?? Localization.LocalizationService.Current["Ui.AppDialogService.OfferEntitlementAsync.Text01"];
        if (!decision.Context.IsLoggedIn)
        {
            var choice = await Choose(
                message,
                Localization.LocalizationService.Current["Ui.AppDialogService.OfferEntitlementAsync.Text02"],
                Localization.LocalizationService.Current["Ui.AppDialogService.OfferEntitlementAsync.Text03"],
                Localization.LocalizationService.Current["Ui.AppDialogService.OfferEntitlementAsync.Text04"],
                Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]);
            if (choice == ContentDialogResult.Primary)
            {
                // Login is not shown as a dialog here: the MainViewModel flag is set, and the main
                // view displays its login panel.
                App.Services.GetRequiredService<MainViewModel>().IsLoginVisible = true;
            }
            return;
        }

        if (ProductEdition.IsCommunity)
        {
            await Info(message, Localization.LocalizationService.Current["Community.Name"]);
            return;
        }

        await Info(
            message + Environment.NewLine + Environment.NewLine +
            Localization.LocalizationService.Current["Ui.AppDialogService.OfferEntitlementAsync.Text05"],
            Localization.LocalizationService.Current["Ui.AppDialogService.OfferEntitlementAsync.Text02"]);
    }

    /// <summary>
    /// Picks a recovery path for an OCR failure, checked in this order: professional_ocr out of
    /// quota goes to the recharge prompt. Community free_pool out of quota offers the settings
    /// page. A credentials or service-not-enabled error on an engine OcrSetupGuide supports offers
    /// its console. Everything else is a plain error dialog.
    /// </summary>
    public async Task OfferOcrRecoveryAsync(string message, Core.OCR.OcrErrorCategory? category, string? title = null, string? engineKey = null)
    {
        // A null title gets the localized default; an empty title is kept.
        title ??= Localization.LocalizationService.Current["Ui.AppDialogService.OfferOcrRecoveryAsync.Text01"];
        if (engineKey == "professional_ocr" && category == Core.OCR.OcrErrorCategory.Quota)
        {
            // The OCR message becomes the recharge prompt text. ShowPointRechargeAsync uses its
            // own default only when the message is blank.
            await ShowPointRechargeAsync(message);
            return;
        }

        if (ProductEdition.IsCommunity && engineKey == "free_pool" && category == Core.OCR.OcrErrorCategory.Quota)
        {
            var configure = await Choose(
                Localization.LocalizationService.Current["Community.PoolExhausted"],
                title,
                Localization.LocalizationService.Current["Community.ConfigureBaidu"],
                string.Empty,
                Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"]);
            if (configure == ContentDialogResult.Primary)
            {
                // Primary opens the settings page through the navigation service instead of a
                // dialog.
                App.Services.GetRequiredService<INavigationService>().Navigate(typeof(Views.Pages.SettingsWindow));
            }

            return;
        }

        var canConfigure = category is Core.OCR.OcrErrorCategory.Credentials or Core.OCR.OcrErrorCategory.ServiceNotEnabled;
        // A null category or engine key, or any other category, falls through to a plain error
        // dialog.
        if (!(canConfigure && Core.OCR.OcrSetupGuide.IsSupported(engineKey)))
        {
            await Error(message, title);
            return;
        }

        var guide = Core.OCR.OcrSetupGuide.Create(engineKey);
        // Here the secondary button carries the default close text and the close button the Text04
        // string, so only Primary opens the provider's console.
        var result = await Choose(
            message + Environment.NewLine + Environment.NewLine +
            Localization.LocalizationService.Current.Format("Ui.AppDialogService.OfferOcrRecoveryAsync.Text02", ("p0", guide.ProviderName)),
            title,
            Localization.LocalizationService.Current.Format("Ui.AppDialogService.OfferOcrRecoveryAsync.Text03", ("p0", guide.ProviderName)),
            Localization.LocalizationService.Current["Ui.AppDialogService.Choose.Text01"],
            Localization.LocalizationService.Current["Ui.AppDialogService.OfferOcrRecoveryAsync.Text04"]);
        if (result == ContentDialogResult.Primary)
        {
            // UseShellExecute is needed to open a URL with the system's default handler instead of
            // trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(guide.ConsoleUrl) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Asks for one line of text. Returns null on cancel or when the trimmed input is empty, so "
    /// a  " returns "a" and "   " returns null.
    /// </summary>
    public async Task<string?> PromptAsync(string title, string message = "", string defaultValue = "")
    {
        var content = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        if (!string.IsNullOrWhiteSpace(message))
        {
            content.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // With no message, the title doubles as the input's tooltip.
        var input = new System.Windows.Controls.TextBox
        {
            ToolTip = string.IsNullOrWhiteSpace(message) ? title : message,
            Text = defaultValue,
            Margin = new Thickness(0, 8, 0, 0)
        };
        content.Children.Add(input);

        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.PromptAsync.Text01"],
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.Confirm.Text02"]
        };
        // Focusing and selecting all on Loaded lets the user type over defaultValue at once.
        dialog.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };

        var result = await _dialogService.ShowAsync(dialog, CancellationToken.None);
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        var value = input.Text?.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Success toast for 2 seconds. Error toasts last 3 seconds, info 2 and warnings 5, each with
    /// its own appearance and icon.
    /// </summary>
    public void ToastSuccess(string message)
    {
        _snackbarService.Show(
            Localization.LocalizationService.Current["Ui.AppDialogService.Success.Text01"],
            message,
            ControlAppearance.Success,
            new SymbolIcon(SymbolRegular.CheckmarkCircle16, 14, filled: false),
            TimeSpan.FromSeconds(2));
    }

    public void ToastError(string message)
    {
        _snackbarService.Show(
            Localization.LocalizationService.Current["Ui.AppDialogService.Error.Text01"],
            message,
            ControlAppearance.Danger,
            new SymbolIcon(SymbolRegular.ErrorCircle16, 14, filled: false),
            TimeSpan.FromSeconds(3));
    }

    public void ToastInfo(string message)
    {
        _snackbarService.Show(
            Localization.LocalizationService.Current["Ui.AppDialogService.Info.Text01"],
            message,
            ControlAppearance.Secondary,
            new SymbolIcon(SymbolRegular.Info24, 14, filled: false),
            TimeSpan.FromSeconds(2));
    }

    public void ToastWarning(string message)
    {
        _snackbarService.Show(
            Localization.LocalizationService.Current["Ui.AppDialogService.ToastWarning.Text01"],
            message,
            ControlAppearance.Caution,
            new SymbolIcon(SymbolRegular.Warning24, 14, filled: false),
            TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Initialize runs before the view model is set as DataContext, so the dialog's bindings first
    /// see the state for engineKey.
    /// </summary>
    public async Task ShowOcrSetupWizardAsync(string engineKey)
    {
        var dialog = App.Services.GetRequiredService<OcrSetupWizardDialog>();
        var viewModel = App.Services.GetRequiredService<BatchTableRecognition.ViewModels.OcrSetupWizardViewModel>();
        viewModel.Initialize(engineKey);
        dialog.DataContext = viewModel;
        await _dialogService.ShowAsync(dialog, CancellationToken.None);
    }

    /// <summary>
    /// Offers the setup wizard for engineKey. Returns true only after the user chose to open it and
    /// the wizard dialog has closed. An unsupported engine shows the message as an error and
    /// returns false.
    /// </summary>
    public async Task<bool> OfferOcrSetupWizardAsync(string message, string engineKey)
    {
        if (!Core.OCR.OcrSetupGuide.IsSupported(engineKey))
        {
            await Error(message, Localization.LocalizationService.Current["Ui.AppDialogService.OfferOcrSetupWizardAsync.Text01"]);
            return false;
        }

        var guide = Core.OCR.OcrSetupGuide.Create(engineKey);
        var content = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            Text = Localization.LocalizationService.Current.Format("Ui.AppDialogService.OfferOcrSetupWizardAsync.Text02", ("p0", guide.ProviderName)),
            Margin = new Thickness(0, 12, 0, 0),
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        });

        var dialog = new ContentDialog
        {
            Title = Localization.LocalizationService.Current["Ui.AppDialogService.OfferOcrSetupWizardAsync.Text01"],
            Content = content,
            PrimaryButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.OfferOcrSetupWizardAsync.Text03"],
            CloseButtonText = Localization.LocalizationService.Current["Ui.AppDialogService.OfferEntitlementAsync.Text04"]
        };

        var result = await _dialogService.ShowAsync(dialog, CancellationToken.None);
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        await ShowOcrSetupWizardAsync(engineKey);
        return true;
    }

    /// <summary>
    /// Shows the login dialog and returns true only for a primary result. Any exception, from
    /// resolving the dialog or its view model or from showing it, becomes an error dialog and a
    /// false result.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        try
        {
            var loginDialog = App.Services.GetRequiredService<Views.Dialogs.LoginDialog>();
            loginDialog.DataContext = App.Services.GetRequiredService<BatchTableRecognition.ViewModels.LoginDialogViewModel>();
            return await _dialogService.ShowAsync(loginDialog, CancellationToken.None) == ContentDialogResult.Primary;
        }
        catch (Exception)
        {
            await Error(Localization.LocalizationService.Current["Community.LoginFailed"]);
            return false;
        }
    }
}
