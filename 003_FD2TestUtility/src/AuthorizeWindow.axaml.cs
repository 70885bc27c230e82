/*
 * Collects an authorization request for one dispenser and hands it back through Close: OK builds
 * an AuthorizeWindowResult, while Cancel closes with null. The preset-type, fill-up and hose radio
 * handlers keep the controls consistent as the operator clicks. OK then reads only the final
 * checked state of those controls. ApplyFillupUiState and the hose handlers share the controls'
 * state, so any handler can run in any order.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FD2TestUtility
{
    /// <summary>
    /// The preset chosen in the dialog. The FD path names the dollar preset Amount, so both names
    /// stand for one value.
    /// </summary>
    public enum AuthorizePresetType
    {
        Dollar,
        Amount = Dollar,
        Volume,
        Fillup,
        FillupCash,
        FillupCredit
    }

    /// <summary>
    /// What OK hands back: Tier 1 is credit and 2 is cash; the hose fields are filled only when a
    /// hose lock is chosen.
    /// </summary>
    public sealed class AuthorizeWindowResult
    {
        public int DispenserId;
        public decimal AmountOrVolume;
        public int Tier;
        public AuthorizePresetType PresetType;
        public bool HoseLockEnabled;
        public bool IsMultiHose;
        public int? SingleHose;
        public int[] MultiHoses = Array.Empty<int>();
    }

    public partial class AuthorizeWindow : Window
    {
        private readonly int dispenserId;

        public AuthorizeWindow(int dispenserId)
        {
            this.dispenserId = dispenserId;
            InitializeComponent();
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;

            // Formats with two digits, so dispenser 7 shows as "07".
            DispenserText.Text = dispenserId.ToString("00", CultureInfo.InvariantCulture);

            OkButton.Click += OkButton_Click;
            CancelButton.Click += CancelButton_Click;
            HoseNoneRadio.IsCheckedChanged += HoseNoneRadio_Checked;
            HoseSingleRadio.IsCheckedChanged += HoseSingleRadio_Checked;
            HoseMultiRadio.IsCheckedChanged += HoseMultiRadio_Checked;
            HoseMultiButton.Click += HoseMultiButton_Click;
            DollarRadio.IsCheckedChanged += PresetRadio_Checked;
            VolumeRadio.IsCheckedChanged += PresetRadio_Checked;
            FillupRadio.IsCheckedChanged += PresetRadio_Checked;
            FillupLegacyRadio.IsCheckedChanged += FillupModeRadio_Checked;
            FillupCashRadio.IsCheckedChanged += FillupModeRadio_Checked;
            FillupCreditRadio.IsCheckedChanged += FillupModeRadio_Checked;

            // Runs once after wiring so the fill-up panel and tier row match the initial radio
            // states before any click.
            ApplyFillupUiState();
        }

        private void PresetRadio_Checked(object? sender, RoutedEventArgs e)
        {
            ApplyFillupUiState();
        }

        private void FillupModeRadio_Checked(object? sender, RoutedEventArgs e)
        {
            ApplyFillupUiState();
        }

        /// <summary>
        /// Called after every preset-type or fill-up-type change. It shows the fill-up subtype
        /// panel and disables the tier row only while Fill-up is chosen.
        /// </summary>
        private void ApplyFillupUiState()
        {
            bool isFillup = FillupRadio.IsChecked == true;
            FillupTypePanel.IsVisible = isFillup;
            TierRow.IsEnabled = !isFillup;
            // If no subtype is checked, Legacy is checked so one subtype is always selected while
            // Fill-up is on.
            if (isFillup &&
                FillupLegacyRadio.IsChecked != true &&
                FillupCashRadio.IsChecked != true &&
                FillupCreditRadio.IsChecked != true)
            {
                FillupLegacyRadio.IsChecked = true;
            }
        }

        /// <summary>
        /// IsCheckedChanged fires on uncheck as well as check, so each hose handler returns early
        /// unless its own radio became checked. Multi sits in a different panel from None and
        /// Single, so the handlers clear the other two radios themselves. Unchecking them fires
        /// their handlers, which stop at that same guard.
        /// </summary>
        private void HoseNoneRadio_Checked(object? sender, RoutedEventArgs e)
        {
            if (HoseNoneRadio.IsChecked != true) return;
            if (HoseSingleRadio.IsChecked == true) HoseSingleRadio.IsChecked = false;
            if (HoseMultiRadio.IsChecked == true) HoseMultiRadio.IsChecked = false;
            HoseSingleCombo.IsEnabled = false;
            HoseMultiButton.IsEnabled = false;
            // Clears the single choice and the multi checks so a later OK or a switch of mode
            // cannot pick up stale hoses.
            HoseSingleCombo.SelectedIndex = -1;
            ClearMultiChecks();
            HoseMultiPopup.IsOpen = false;
        }

        private void HoseSingleRadio_Checked(object? sender, RoutedEventArgs e)
        {
            if (HoseSingleRadio.IsChecked != true) return;
            if (HoseNoneRadio.IsChecked == true) HoseNoneRadio.IsChecked = false;
            if (HoseMultiRadio.IsChecked == true) HoseMultiRadio.IsChecked = false;
            HoseSingleCombo.IsEnabled = true;
            HoseMultiButton.IsEnabled = false;
            ClearMultiChecks();
            HoseMultiPopup.IsOpen = false;
            // Defaults to the first item (hose 1), so GetSingleHose returns a real hose right
            // after switching to Single.
            if (HoseSingleCombo.SelectedIndex < 0)
            {
                HoseSingleCombo.SelectedIndex = 0;
            }
        }

        private void HoseMultiRadio_Checked(object? sender, RoutedEventArgs e)
        {
            if (HoseMultiRadio.IsChecked != true) return;
            if (HoseNoneRadio.IsChecked == true) HoseNoneRadio.IsChecked = false;
            if (HoseSingleRadio.IsChecked == true) HoseSingleRadio.IsChecked = false;
            HoseSingleCombo.IsEnabled = false;
            HoseMultiButton.IsEnabled = true;
            HoseSingleCombo.SelectedIndex = -1;
        }

        private void HoseMultiButton_Click(object? sender, RoutedEventArgs e)
        {
            // The popup toggles only in Multi mode. In other modes the button is disabled and the
            // popup has already been closed.
            if (HoseMultiRadio.IsChecked == true)
            {
                HoseMultiPopup.IsOpen = !HoseMultiPopup.IsOpen;
            }
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e)
        {
            // Unparsable or empty text yields 0. Invariant culture means "1,234.50" parses as
            // 1234.50.
            decimal amount = ParseDecimalSafe(AmountBox.Text, 0m);

            AuthorizePresetType presetType;
            // Fill-up takes priority, then Volume. Anything else falls back to Dollar.
            if (FillupRadio.IsChecked == true)
            {
                if (FillupCashRadio.IsChecked == true)
                {
                    presetType = AuthorizePresetType.FillupCash;
                }
                else if (FillupCreditRadio.IsChecked == true)
                {
                    presetType = AuthorizePresetType.FillupCredit;
                }
                else
                {
                    presetType = AuthorizePresetType.Fillup;
                }
            }
            else if (VolumeRadio.IsChecked == true)
            {
                presetType = AuthorizePresetType.Volume;
            }
            else
            {
                presetType = AuthorizePresetType.Dollar;
            }

            // Credit maps to tier 1 and any other choice to 2. The value is still read when
            // Fill-up has disabled the tier row.
            int tier = CreditRadio.IsChecked == true ? 1 : 2;

            var result = new AuthorizeWindowResult
            {
                DispenserId = dispenserId,
                AmountOrVolume = amount,
                Tier = tier,
                PresetType = presetType
            };

            // With no lock, only HoseLockEnabled is set, and the other hose fields keep their
            // defaults.
            if (HoseNoneRadio.IsChecked == true)
            {
                result.HoseLockEnabled = false;
            }
            else if (HoseSingleRadio.IsChecked == true)
            {
                result.HoseLockEnabled = true;
                result.IsMultiHose = false;
                int hose = GetSingleHose();
                result.SingleHose = hose;
                // A hose of 0 means nothing parsed, so MultiHoses becomes empty rather than [0].
                result.MultiHoses = hose > 0 ? new[] { hose } : Array.Empty<int>();
            }
            else if (HoseMultiRadio.IsChecked == true)
            {
                result.HoseLockEnabled = true;
                result.IsMultiHose = true;
                int[] hoses = GetMultiHoses();
                result.MultiHoses = hoses;
                // SingleHose is filled only when exactly one box is checked. Checking hoses 2 and
                // 5 gives MultiHoses [2, 5] and leaves SingleHose at its default. Checking none
                // still enables the lock with an empty array.
                if (hoses.Length == 1)
                {
                    result.SingleHose = hoses[0];
                }
            }

            // Closes the popup first so it does not outlive the window.
            HoseMultiPopup.IsOpen = false;
            Close(result);
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            HoseMultiPopup.IsOpen = false;
            // The caller receives null, which marks a cancelled dialog.
            Close(null);
        }

        private decimal ParseDecimalSafe(string? text, decimal fallback)
        {
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Reads the hose number from the selected item's text. It returns 0 when nothing is
        /// selected or the text is not an integer.
        /// </summary>
        private int GetSingleHose()
        {
            if (HoseSingleCombo.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Content?.ToString(), out var hose))
            {
                return hose;
            }

            return 0;
        }

        /// <summary>
        /// Builds the array in ascending hose order, whatever order the boxes were checked in.
        /// </summary>
        private int[] GetMultiHoses()
        {
            var hoses = new List<int>(8);
            if (Hose1Check.IsChecked == true) hoses.Add(1);
            if (Hose2Check.IsChecked == true) hoses.Add(2);
            if (Hose3Check.IsChecked == true) hoses.Add(3);
            if (Hose4Check.IsChecked == true) hoses.Add(4);
            if (Hose5Check.IsChecked == true) hoses.Add(5);
            if (Hose6Check.IsChecked == true) hoses.Add(6);
            return hoses.ToArray();
        }

        private void ClearMultiChecks()
        {
            Hose1Check.IsChecked = false;
            Hose2Check.IsChecked = false;
            Hose3Check.IsChecked = false;
            Hose4Check.IsChecked = false;
            Hose5Check.IsChecked = false;
            Hose6Check.IsChecked = false;
        }
    }
}
