/*
 * Two view models for OCR engine setup. OcrConfigFieldViewModel wraps a config field definition
 * with an editable value and starts secret fields hidden. OcrSetupWizardViewModel walks through a
 * guide chosen by engine key, where CurrentIndex drives the current step, its derived properties,
 * whether Previous and Next can run, and the step image. Initialize swaps the guide and raises
 * every dependent notification by hand because Guide has no change notification of its own.
 * RunAction either navigates to settings and asks the host to close, or opens the step's URL
 * through the shell.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;

namespace BatchTableRecognition.ViewModels;

/// <summary>OCR 配置参数项视图模型。</summary>
public partial class OcrConfigFieldViewModel : ObservableObject
{
    /// <summary>
    /// Non-secret fields start revealed; secret fields stay masked until IsRevealed is toggled.
    /// </summary>
    public OcrConfigFieldViewModel(OcrConfigField field, string value)
    { Field = field; Value = value; IsRevealed = !field.IsSecret; }

    public OcrConfigField Field { get; }

    public string Key => Field.Key;

    public string DisplayName => Field.DisplayName;

    public string Placeholder => Field.Placeholder;

    public string Hint => Field.Hint;

    public bool IsSecret => Field.IsSecret;

    [ObservableProperty]
    private string value;

    [ObservableProperty]
    private bool isRevealed;

    /// <summary>
    /// A value made only of whitespace counts as not filled.
    /// </summary>
    public bool IsFilled => !string.IsNullOrWhiteSpace(Value);
}

/// <summary>引导向导弹窗视图模型。</summary>
public partial class OcrSetupWizardViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;

    public OcrSetupWizardViewModel(INavigationService navigationService)
    {
        _navigationService = navigationService;
        // A default guide is loaded so that Current and UpdateImage have steps before Initialize
        // runs; every guide needs at least one step, or Steps[CurrentIndex] throws.
        Guide = OcrSetupGuide.Create("baidu_general");
        UpdateImage();
    }

    /// <summary>请求关闭弹窗。</summary>
    public event Action? RequestClose;

    /// <summary>当前展示的引导。</summary>
    public OcrSetupGuideDefinition Guide { get; private set; }

    /// <summary>按引擎标识切换到对应的引导并回到第一步。</summary>
    public void Initialize(string engineKey)
    {
        Guide = OcrSetupGuide.Create(engineKey);
        // If the index was already 0, the generated setter raises nothing and
        // OnCurrentIndexChanged does not run, which is why the notifications below and the final
        // UpdateImage call are explicit.
        CurrentIndex = 0;
        OnPropertyChanged(nameof(Guide));
        OnPropertyChanged(nameof(Steps));
        OnPropertyChanged(nameof(DialogTitle));
        OnPropertyChanged(nameof(ImageFolder));
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(IsFirst));
        OnPropertyChanged(nameof(IsLast));
        OnPropertyChanged(nameof(StepIndicator));
        OnPropertyChanged(nameof(HasAction));
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        UpdateImage();
    }
    public IReadOnlyList<OcrSetupStep> Steps => Guide.Steps;

    public string DialogTitle => Guide.DialogTitle;

    public string ImageFolder => Guide.ImageFolder;
    /// <summary>
    /// Each change refreshes every step-derived property and re-queries both navigation commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current))]
    [NotifyPropertyChangedFor(nameof(IsFirst))]
    [NotifyPropertyChangedFor(nameof(IsLast))]
    [NotifyPropertyChangedFor(nameof(StepIndicator))]
    [NotifyPropertyChangedFor(nameof(HasAction))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private int currentIndex;

    public OcrSetupStep Current => Steps[CurrentIndex];

    public bool IsFirst => CurrentIndex <= 0;

    /// <summary>
    /// With 4 steps, index 3 gives 3 &gt;= 3, so IsLast is true.
    /// </summary>
    public bool IsLast => CurrentIndex >= Steps.Count - 1;

    /// <summary>
    /// Shows a one-based position: index 0 of 4 steps gives p0 = 1 and p1 = 4.
    /// </summary>
    public string StepIndicator => LocalizationService.Current.Format("Ui.OcrSetupWizardViewModel.StepIndicator.Text01", ("p0", CurrentIndex + 1), ("p1", Steps.Count));

    public bool HasAction => !string.IsNullOrWhiteSpace(Current.ActionText);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private ImageSource? currentImage;

    public bool HasImage => CurrentImage is not null;

    [ObservableProperty]
    private string imagePlaceholder = string.Empty;
    private bool CanGoPrevious => !IsFirst;

    private bool CanGoNext => !IsLast;

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous()
    {
        // This repeats the CanExecute check, so calling Execute directly still cannot move below
        // the first step.
        if (!IsFirst) CurrentIndex--;
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        if (!IsLast) CurrentIndex++;
    }

    [RelayCommand]
    private void RunAction()
    {
        var step = Current;
        // Navigating to settings takes precedence over ActionUrl, and the wizard asks to be closed
        // afterwards.
        if (step.NavigateToSettings)
        {
            _navigationService.Navigate(typeof(Views.Pages.SettingsWindow));
            RequestClose?.Invoke();
            return;
        }

        if (string.IsNullOrWhiteSpace(step.ActionUrl))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(step.ActionUrl) { UseShellExecute = true });
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// The generated hook runs only when CurrentIndex actually changes value.
    /// </summary>
    partial void OnCurrentIndexChanged(int value) => UpdateImage();

    private void UpdateImage()
    {
        // The old image is cleared first, so a missing or failed image never leaves the previous
        // step's picture on screen.
        CurrentImage = null;
        var caption = string.IsNullOrWhiteSpace(Current.ImageCaption) ? Current.Title : Current.ImageCaption;
        if (string.IsNullOrWhiteSpace(Current.ImageFile))
        {
            ImagePlaceholder = caption;
            return;
        }

        var relative = System.IO.Path.Combine(ImageFolder, Current.ImageFile);
        try
        {
            // 图片位于输出目录。
            var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, relative);
            if (System.IO.File.Exists(path))
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open; Freeze
                // makes the bitmap immutable and usable from other threads.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.UriSource = new System.Uri(path, System.UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                CurrentImage = bitmap;
            }
            else
            {
                // For a missing file, the placeholder combines the caption, a line break and the
                // relative path that was expected.
                ImagePlaceholder = BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.OcrSetupWizardViewModel.UpdateImage.Text01", ("p0", caption), ("p1", System.Environment.NewLine), ("p2", relative));
            }
        }
        catch (System.Exception)
        {
            // Any failure while loading falls back to the caption alone.
            ImagePlaceholder = caption;
        }
    }
}
