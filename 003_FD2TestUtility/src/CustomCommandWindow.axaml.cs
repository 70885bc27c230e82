/*
 * Sends one typed payload through the owner's send callback and shows the reply. The owner
 * decides how the payload travels (a PCC frame, or an FD text block as typed); this window only
 * passes on the two check boxes. PCC replies are shown through the owner's renderer, FD text
 * replies as they are, since they are already readable Key=Value lines.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FD2TestUtility;

public partial class CustomCommandWindow : Window
{
    private readonly Func<string, bool, bool, string> send;
    private readonly string protocolName;
    private readonly Func<string?, string> render;

    public CustomCommandWindow(Func<string, bool, bool, string> send, string protocolName, Func<string?, string> render)
    {
        this.send = send;
        this.protocolName = protocolName;
        this.render = render;

        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        HeaderText.Text = "Custom command - " + protocolName;

        BtnSend.Click += BtnSend_Click;
        BtnClose.Click += (_, _) => Close();
    }

    private void BtnSend_Click(object? sender, RoutedEventArgs e)
    {
        string payload = PayloadBox.Text ?? string.Empty;
        if (payload.Length == 0) return;

        string reply = send(payload, RawCheck.IsChecked == true, CopyToMainCheck.IsChecked == true);
        ResponseBox.Text = protocolName == "FD Socket" ? reply : render(reply);
    }
}
