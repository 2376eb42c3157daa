/*
 * Lets a PasswordBox take part in data binding through the BoundPassword attached property, since
 * Password is not a dependency property. Setting BindPassword to true hooks PasswordChanged, which
 * copies typed text into BoundPassword, and Loaded, which pushes BoundPassword into the box. A
 * change to BoundPassword writes into Password. The static _isUpdating flag, shared by all boxes,
 * stops each direction from echoing back into the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace BatchTableRecognition.Helpers;

public static class PasswordBoxHelper
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxHelper),
            new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

    public static readonly DependencyProperty BindPasswordProperty =
        DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxHelper),
            new PropertyMetadata(false, OnBindPasswordChanged));

    /// <summary>
    /// True while this helper is writing one side, so the callback on the other side returns early.
    /// </summary>
    private static bool _isUpdating;

    public static string GetBoundPassword(DependencyObject obj) => (string)obj.GetValue(BoundPasswordProperty);
    public static void SetBoundPassword(DependencyObject obj, string? value) => obj.SetValue(BoundPasswordProperty, value);
    public static bool GetBindPassword(DependencyObject obj) => (bool)obj.GetValue(BindPasswordProperty);
    public static void SetBindPassword(DependencyObject obj, bool value) => obj.SetValue(BindPasswordProperty, value);

    private static void OnBindPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox passwordBox) return;

        // Removing first means that setting true twice still leaves a single subscription.
        passwordBox.PasswordChanged -= HandlePasswordChanged;
        if ((bool)e.NewValue)
        {
            passwordBox.PasswordChanged += HandlePasswordChanged;
            passwordBox.Loaded -= HandlePasswordBoxLoaded;
            passwordBox.Loaded += HandlePasswordBoxLoaded;
        }
    }

    private static void HandlePasswordBoxLoaded(object sender, RoutedEventArgs e)
    {
        var passwordBox = (PasswordBox)sender;
        if (_isUpdating) return;

        // Each load reapplies the bound value, with null treated as empty, whenever the box shows
        // something else.
        var bound = GetBoundPassword(passwordBox) ?? string.Empty;
        if (passwordBox.Password != bound)
        {
            _isUpdating = true;
            try
            {
                passwordBox.Password = bound;
            }
            finally
            {
                _isUpdating = false;
            }
        }
    }

    private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
    {
        var passwordBox = (PasswordBox)sender;
        _isUpdating = true;
        try
        {
            SetBoundPassword(passwordBox, passwordBox.Password);
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox passwordBox || _isUpdating) return;
        // Runs for any PasswordBox, even one without BindPassword, and null becomes an empty
        // password.
        passwordBox.Password = e.NewValue as string ?? string.Empty;
    }
}
