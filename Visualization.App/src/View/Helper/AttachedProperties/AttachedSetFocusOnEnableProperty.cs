namespace Visualization.App.View.Helper.AttachedProperties
{
    using System;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    using Logging;

    using Visualization.App.View.Controls;

    public static class AttachedSetFocusOnEnableProperty
    {
        public static readonly DependencyProperty SetKeyboardFocusOnEnableProperty =
            DependencyProperty.RegisterAttached("SetKeyboardFocusOnEnable", typeof(bool),
                typeof(AttachedSetFocusOnEnableProperty), new PropertyMetadata(false, SetKeyboardFocusOnEnableChanged));

        public static bool GetSetKeyboardFocusOnEnable(DependencyObject obj)
        {
            return obj is not null && (bool)obj.GetValue(SetKeyboardFocusOnEnableProperty);
        }

        public static void SetSetKeyboardFocusOnEnable(DependencyObject obj, bool value)
        {
            obj?.SetValue(SetKeyboardFocusOnEnableProperty, value);
        }

        private static void SetKeyboardFocusOnEnableChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not UIElement ui)
            {
                return;
            }

            // to be able to react to enabling of the property when the item later becomes visible..
            ui.IsEnabledChanged += OnUiElementIsEnabledChanged;

            if ((bool)e.NewValue) 
            {
                SetKeyboardFocus(ui);
            }
        }

        private static void OnUiElementIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not UIElement ui)
            {
                return;
            }

            // This reacts to the element becoming enabled, whatever the attached property
            // currently holds.
            if (e.NewValue is bool b &&
               b) 
            {
                SetKeyboardFocus(ui);
            }
        }

        private static void SetKeyboardFocus(UIElement ui)
        {
            // Queued at Input priority so focus and selection run after input already waiting in
            // the queue. The call is queued even for a disabled element; the check happens when it
            // runs.
            ui.Dispatcher.BeginInvoke(DispatcherPriority.Input, new ThreadStart(() => FocusAndSelectElement(ui)));

            // this garbage way is needed because at the point when SelectAll() is called we might still have a busy (routed) event queue 
            // with e.g. MouseDown/LostMouseCapture events from a mouse click that was used to move the focus here.
            // With the call to RaiseEvent a key down event is added AFTER. 
            // SelectAll is called somewhere in the base function of FrameworkElement.OnProviderDefaultValuesChanged / ProvideDefaultValue 
            // likely as result of the Focus call (through a WeakEvent GotFocusEvent)

            //                . . . 
            //   System.Windows.Controls.TextBoxBase.TextContainer_Changing(System.Object sender, System.EventArgs e)
            //   System.Windows.Controls.TextBoxBase.SelectAll()
            //   System.Windows.Controls.TextBox.SelectAll()
            //   System.Windows.FrameworkElement.OnProvideDefaultValue(System.Windows.DependencyPropertyChangedEventArgs e)
            //   System.Windows.FrameworkElement.OnProviderDefaultValuesChanged(System.Object sender, MS.Internal.ProvideValueEventArgs args)
            // > System.Windows.WeakEventTable.InvokeHandlers(System.Object source, System.EventArgs args)
            //   System.Windows.UIElement.EventHandlersStore.InvokeHandlers(System.Object source, System.Windows.RoutedEventArgs args)
            //   System.Windows.UIElement.RaiseEventImpl(System.Windows.DependencyObject sender, System.Windows.RoutedEventArgs args)
            //   System.Windows.UIElement.RaiseEvent(System.Windows.RoutedEventArgs e)
            //   System.Windows.Document.TextEditorCopyPaste.OnGotKeyboardFocus(System.Object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
            //   System.Windows.UIElement.OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            //  System.Windows.UIElement.OnGotKeyboardFocus(System.Object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
            //   System.Windows.FocusManager.GotKeyboardFocus(System.Windows.DependencyObject modelItem, System.Windows.DependencyObject modelItemOriginal, System.Windows.DependencyObject uiElement, System.Windows.DependencyObject uiElementOriginal, System.Boolean fIsFocusWithin, System.Windows.Input.KeyboardFocusChangeMethod focusChangeMethod, System.Int32 ticks, System.Windows.Input.IKeyboardInputProvider inputProvider, System.Boolean isFocusBetweenDocuments, System.Windows.Input.TraversalRequest nextTabLocation)
        }

        private static void FocusAndSelectElement(UIElement ui)
        {
            // Checked again at run time because the enabled state may have changed while the call
            // was queued.
            if (!ui.IsEnabled)
            {
                return;
            }

            if (ui is TextBox textBox)
            {
                textBox.CaretIndex = int.MaxValue;
                Keyboard.Focus(textBox);
                // Selection follows the focus call so the whole text is selected in the focused
                // box.
                textBox.SelectAll();
            }
            else
            {
                // These inputs set focus and selection themselves and skip the final
                // Keyboard.Focus.
                if (ui is NumericUpDown numericUpDown)
                {
                    numericUpDown.FocusAndSelect();
                    return;
                }

                if (ui is TimeInputBox timeInputBox)
                {
                    timeInputBox.FocusAndSelect();
                    return;
                }

                if (ui is DateInputBox dateInputBox)
                {
                    dateInputBox.FocusAndSelect();
                    return;
                }

                if (ui is PasswordBox passwordBox)
                {
                    try
                    {
                        // Select is non-public and found by reflection. If it isn't found, nothing
                        // is preselected, but the key event below is still raised.
                        MethodInfo selectMethod = passwordBox.GetType().GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic);
                        int length = passwordBox.SecurePassword.Length;
                        if (selectMethod is not null)
                        {
                            selectMethod.Invoke(passwordBox, new object[] { 0, length });
                        }

                        PresentationSource source = Keyboard.PrimaryDevice.ActiveSource;
                        if (source is not null)
                        {
                            // A synthetic Right key down is queued behind pending mouse events, as
                            // explained below. It is raised only when a keyboard source is active.
                            passwordBox.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, Key.Right)
                            {
                                RoutedEvent = Keyboard.KeyDownEvent
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure here is logged, and focus is still set below.
                        Logger.Default().Error("Failed to pre-select text in password box", ex);
                    }
                }
            }

            // TextBox, PasswordBox and any other element end here. A TextBox gets Keyboard.Focus a
            // second time.
            Keyboard.Focus(ui);
        }
    }
}
