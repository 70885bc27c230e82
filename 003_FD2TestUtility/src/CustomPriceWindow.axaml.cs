/*
 * Shows a modal dialog that collects a credit and a cash price for one hose and returns them to
 * the caller through Close. The constructor stores the hose and decimal count and connects the
 * buttons. OK parses both fields with the invariant culture, rejects negative values and closes
 * with a CustomPriceResult. Cancel closes with null.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FD2TestUtility;

/// <summary>
/// PriceDecimals is copied from the constructor argument, not taken from the digits the user typed.
/// </summary>
public sealed class CustomPriceResult
{
    public decimal CreditPrice;
    public decimal CashPrice;
    public int PriceDecimals;
}

public partial class CustomPriceWindow : Window
{
    private readonly int hose;
    private readonly int priceDecimals;

    public CustomPriceWindow(int hose, int priceDecimals)
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        this.hose = hose;
        this.priceDecimals = priceDecimals;

        HeaderText.Text = "Set custom price for hose " + hose.ToString(CultureInfo.InvariantCulture);
        HintText.Text = "Decimals: " + priceDecimals.ToString(CultureInfo.InvariantCulture) + "  (max 6-digit scaled value)";

        BtnOk.Click += BtnOk_Click;
        BtnCancel.Click += BtnCancel_Click;
    }

    private void BtnOk_Click(object? sender, RoutedEventArgs e)
    {
        string creditText = CreditBox.Text ?? string.Empty;
        string cashText = CashBox.Text ?? string.Empty;

        // NumberStyles.Number lets the invariant ',' group separator through, so "3,499" parses as
        // 3499 rather than failing.
        if (!decimal.TryParse(creditText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal credit))
        {
            ErrorText.Text = "Enter a valid credit price using '.' (e.g., 3.499)";
            ErrorText.IsVisible = true;
            return;
        }

        if (!decimal.TryParse(cashText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal cash))
        {
            ErrorText.Text = "Enter a valid cash price using '.' (e.g., 3.399)";
            ErrorText.IsVisible = true;
            return;
        }

        // Zero is accepted, so a credit price of 0 with a cash price of 3.399 closes normally.
        if (credit < 0 || cash < 0)
        {
            ErrorText.Text = "Prices must be >= 0";
            ErrorText.IsVisible = true;
            return;
        }

        // The prices are returned unrounded, so 3.4999 stays 3.4999 even when priceDecimals is 3.
        var result = new CustomPriceResult
        {
            CreditPrice = credit,
            CashPrice = cash,
            PriceDecimals = priceDecimals
        };

        Close(result);
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        // A null result is how the caller tells a cancel apart from an accepted price.
        Close(null);
    }
}
