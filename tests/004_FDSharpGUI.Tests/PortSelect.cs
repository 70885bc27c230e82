/*
 * Wraps a shown frmPortSelect so tests can drive its controls by their private field names,
 * pumping Application.DoEvents after showing and after each pick so queued handlers run before the
 * next check.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FDSharpGUI.Tests;

/// <summary>A shown frmPortSelect whose controls the tests use as a user would.</summary>
public sealed class PortSelect : IDisposable
{
    private readonly frmPortSelect form = new frmPortSelect();

    public PortSelect()
    {
        form.Show();
        Application.DoEvents();
    }

    /// <summary>
    /// Reflection reads a private instance field; a misspelled name makes GetField return null so
    /// GetValue throws, and a wrong control type fails the cast.
    /// </summary>
    public T Get<T>(string field) where T : Control =>
        (T)typeof(frmPortSelect).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    public ComboBox Combo(string field) => Get<ComboBox>(field);

    public void Pick(string combo, object item)
    {
        ComboBox cb = Combo(combo);
        int index = cb.Items.IndexOf(item);
        Assert.True(index >= 0, $"{combo} has no '{item}'");
        cb.SelectedIndex = index;
        Application.DoEvents();
    }

    public string Shown(string combo) => Combo(combo).SelectedItem?.ToString();

    public bool Visible(string control) => Get<Control>(control).Visible;

    public void Dispose() => form.Dispose();
}
