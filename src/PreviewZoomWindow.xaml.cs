/*
 * Shows a list of preview images one at a time in a draggable window that the user steps through
 * with buttons, arrow keys or right-click, wrapping at both ends. The constructor clamps the start
 * index and sizes the window before the first ShowImage call. Every step goes through ChangeImage,
 * which moves CurrentIndex and then has ShowImage redraw the picture, the counter and the arrow
 * buttons. CurrentIndex has a public getter, so it can be read after the window closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ZalvaVel.Services;

namespace ZalvaVel;

public partial class PreviewZoomWindow : System.Windows.Window
{
    private readonly IReadOnlyList<string> _images;
    public int CurrentIndex { get; private set; }

    public PreviewZoomWindow(string title, IReadOnlyList<string> images, int initialIndex)
    {
        InitializeComponent();
        _images = images;
        // The list must hold at least one image. With zero images the upper bound becomes -1, and
        // Math.Clamp throws because min exceeds max. For example, index 7 with 3 images gives 2.
        CurrentIndex = Math.Clamp(initialIndex, 0, images.Count - 1);
        TitleText.Text = title;
        HintText.Text = images.Count > 1 ? LanguageService.T("← → або ПКМ — фото · Esc — закрити", "← → or right-click — images · Esc — close") : LanguageService.T("Esc — закрити", "Esc — close");

        Rect area = SystemParameters.WorkArea;
        // Leaves a 48 px margin inside the work area, capped at 1100 and floored at 320. A
        // 1920-wide area gives 1100, and a 300-wide area gives 320.
        Width = Math.Max(320, Math.Min(1100, area.Width - 48));
        Height = Math.Max(240, Math.Min(760, area.Height - 48));
        ShowImage();
    }

    private void ShowImage()
    {
        var path = _images[CurrentIndex];
        ZoomImage.Source = ResourceExtractor.LoadPreviewImage(path);
        CounterText.Text = $"{CurrentIndex + 1} / {_images.Count}";
        // With a single image both arrows collapse, matching ChangeImage, which ignores steps
        // then.
        PreviousButton.Visibility = _images.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = PreviousButton.Visibility;
    }

    private void ChangeImage(int direction)
    {
        if(_images.Count < 2)
            return;
        // Adding Count before the modulo keeps the sum non-negative, since C# % keeps the
        // dividend's sign. For example, index 0, direction -1, 4 images gives (0 - 1 + 4) % 4 = 3.
        CurrentIndex = (CurrentIndex + direction + _images.Count) % _images.Count;
        ShowImage();
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => ChangeImage(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => ChangeImage(1);
    private void ZoomImage_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // With one image the event is left unhandled and keeps routing.
        if(_images.Count < 2)
            return;
        ChangeImage(1);
        e.Handled = true;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if(e.Key == Key.Escape)
            Close();
        else if(e.Key == Key.Left)
            ChangeImage(-1);
        else if(e.Key == Key.Right)
            ChangeImage(1);
    }

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the state check.
        if(e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
