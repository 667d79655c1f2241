using System;
using System.Windows;
using System.Windows.Controls;
using DeskPals.App.Pals;
using DeskPals.App.Previews;

namespace DeskPals.App.Ui;

/// <summary>
/// The welcome window: the cover art with its buttons, or the tour in its place.
/// </summary>
public partial class IntroWindow : PixelWindow
{
    public IntroWindow()
    {
        InitializeComponent();
        CoverHost.Child = CoverArt.Build(576, 748, stacked: true);
        // Each button raises its request first and then closes the window, so handlers must be
        // attached before the user can click.
        StartButton.Click += (_, _) => { PetHouseRequested?.Invoke(); Close(); };
        ClaudeButton.Click += (_, _) => { SettingsRequested?.Invoke(); Close(); };
        TourButton.Click += (_, _) => StartTour();
    }

    internal TourView? Tour { get; private set; }

    /// <summary>Put the text aside and let the pets show the parts they do.</summary>
    internal void StartTour()
    {
        // The tour view is created once. A later call rewinds it to the first step, so no second
        // view is stacked and no second Finished handler is added.
        if (Tour is null)
        {
            Tour = new TourView();
            // Finishing the tour ends the same way as the start button.
            Tour.Finished += () => { PetHouseRequested?.Invoke(); Close(); };
            TourHost.Children.Add(Tour);
        }
        else
        {
            Tour.Go(0);
        }
        // The tour takes the cover's place in the same window.
        Cover.Visibility = Visibility.Collapsed;
        TourHost.Visibility = Visibility.Visible;
    }

    /// <summary>Asks the app to open the settings.</summary>
    public event Action? SettingsRequested;

    /// <summary>Asks the app to open the pet house.</summary>
    public event Action? PetHouseRequested;
}
