/*
 * Replaces the window's main content with a keyboard control while an editable text box has focus,
 * and restores the content when the keyboard closes. A focus handler registered in the constructor
 * picks the on-screen keyboard for password entries and the plain keyboard otherwise. It then
 * configures the keyboard view model and passes the box text along with a close callback, which
 * writes accepted text back and forwards the close result to the box's tag.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

/// <summary>
/// Main window with all other controls in it.
/// </summary>
public partial class AvaloniaSingleWindowMainWindow : UserControl
{

    /// <inheritdoc />
    public AvaloniaSingleWindowMainWindow()
    {
      InitializeComponent();

      // Because handledEventsToo is false, focus events already marked handled are not delivered
      // here.
      AddHandler(InputElement.GotFocusEvent, ControlGotFocus, handledEventsToo: false);
    }

    private void HideNonKeyboardControls(Control keyboard)
    {
      keyboard.IsVisible = true;
      ActiveContent.IsVisible = false;
    }

    private void ShowNonKeyboardControls()
    {
      OnScreenKeyboard.IsVisible = false;
      PlainKeyboard.IsVisible = false;
      ActiveContent.IsVisible = true;
    }

    private void ControlGotFocus(object? sender, GotFocusEventArgs e)
    {
      if (e.Handled)
      {
        return;
      }

      // While a keyboard is open, focus moving inside it must not open another keyboard.
      if (OnScreenKeyboard.IsVisible || PlainKeyboard.IsVisible)
      {
        return;
      }

      var control = e.Source;
      if (control is not TextBox box)
      {
        return;
      }

      if (box.IsReadOnly || string.Equals(box.Name, "KeyboardTextBox", StringComparison.OrdinalIgnoreCase))
      {
        return;
      }

      var dataContext = box.DataContext as TitledTextBoxEntryVm;

      // A box whose DataContext is not TitledTextBoxEntryVm counts as non-password and gets the
      // plain keyboard.
      bool isPasswordValue = dataContext?.IsPassword ?? false;
      HideNonKeyboardControls(isPasswordValue ? OnScreenKeyboard : PlainKeyboard);
      // Only the on-screen keyboard's view model is configured, even when the plain keyboard is
      // shown.
      var dc = OnScreenKeyboard.DataContext as VirtualKeyboardVm;

      if (dc is not null)
      {
        if (box.Tag is VirtualKeyboardTag tag)
        {
          dc.Title = tag.Title;
          dc.VirtualKeyboardType = tag.KeyboardType;
        }
        else
        {
          dc.Title = string.Empty;
        }
        dc.IsPassword = isPasswordValue;
        // isPasswordValue is true only when dataContext was found, so the null-forgiving access
        // holds.
        dc.PasswordChar = isPasswordValue ? dataContext!.PasswordChar : '\0';
        dc.HideEntryText = isPasswordValue;
      }

      var tagValue = box.Tag as VirtualKeyboardTag;

      if (isPasswordValue)
      {
        // The callback restores the content for every close result, but only AcceptChangeAndClose
        // writes text back.
        OnScreenKeyboard.ShowKeyboard(box.Text, (result, text) =>
        {
          if (result == VirtualKeyboardCloseType.AcceptChangeAndClose)
          {
            box.Text = text;
          }

          // The tag is read again at close time, so the tag present then is the one notified.
          var callbackTag = box.Tag as VirtualKeyboardTag;
          ShowNonKeyboardControls();
          if (callbackTag == null)
          {
            return;
          }

          callbackTag.KeyboardClosed?.Invoke(result);
        }, tagValue?.ValidateCallback);

        return;
      }

      PlainKeyboard.ShowKeyboard(box.Text, (result, text) =>
      {
        if (result == VirtualKeyboardCloseType.AcceptChangeAndClose)
        {
          box.Text = text;
        }

        var callbackTag = box.Tag as VirtualKeyboardTag;
        ShowNonKeyboardControls();
        if (callbackTag == null)
        {
          return;
        }

        callbackTag.KeyboardClosed?.Invoke(result);
      }, tagValue?.ValidateCallback);
    }

}
