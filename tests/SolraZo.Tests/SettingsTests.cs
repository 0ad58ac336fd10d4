/*
 * Round-trips the studio settings through a JSON file in a temp folder and checks that loading a
 * corrupt or absent file falls back to defaults. The first test fills in printer fields, options,
 * a saved profile, the colouring and one project's choices, then compares each after Load. The
 * second test checks the printer default and an empty profile list.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: remembering the studio's settings between launches (StudioSettings Save / Load).</summary>
public class StudioSettingsTests
{
    [Fact]
    public void Save_then_Load_gives_back_printer_options_profiles_colouring_and_projects_with_their_choices()
    {
        using var dir = new Shapes.TempDir();
        // The SolraZo subfolder is not created beforehand, so Save must create it to succeed.
        var path = Path.Combine(dir.Path, "SolraZo", "settings.json");
        var settings = new StudioSettings { PrinterName = "Prusa MK4S", BedX = 250, Options = new MassingOptions(PitchMm: 0.3, Railings: RailingStyle.Omit) };
        settings.Profiles.Add(new StudioProfile("Big bed", new PrintProfile(200, 350, 350, 400, 1.0, 0.6, "Voron"), new MassingOptions(SmartSplit: true)));
        settings.ColourBy = "Model";
        // Project gives the entry for that file name, and changes made through it are what Save
        // writes.
        var house = settings.Project("House.rvt");
        (house.Scale, house.ViewId, house.Railings, house.PickGenericOnly) = (150, 312, RailingStyle.AsModelled, false);
        // Choices are keyed by a document-and-id string, each with a choice and a reason.
        house.Choices["House:7"] = new StudioChoice(ScopeChoice.Include, "Picked in Revit");
        house.KeepUndersides.Add(9);

        settings.Save(path);
        var back = StudioSettings.Load(path);

        Assert.Equal(("Prusa MK4S", 250.0), (back.PrinterName, back.BedX));
        Assert.Equal(settings.Options, back.Options);
        var profile = Assert.Single(back.Profiles);
        Assert.Equal(settings.Profiles[0].Printer, profile.Printer);
        Assert.True(profile.Options.SmartSplit);
        Assert.Equal("Model", back.ColourBy);
        var project = back.Project("House.rvt");
        // Scale is nullable and must come back holding the saved 150.
        Assert.Equal((150.0, 312L, RailingStyle.AsModelled, false), (project.Scale!.Value, project.ViewId, project.Railings, project.PickGenericOnly));
        Assert.Equal(house.Choices, project.Choices);
        Assert.Equal([9L], project.KeepUndersides);
    }

    [Fact]
    public void Load_starts_fresh_from_a_missing_or_corrupt_file()
    {
        using var dir = new Shapes.TempDir();
        File.WriteAllText(dir.File("bad.json"), "{ not json");

        // Unreadable JSON yields fresh settings with the default printer name instead of an
        // exception.
        Assert.Equal("Bambu Lab A1", StudioSettings.Load(dir.File("bad.json")).PrinterName);
        Assert.Empty(StudioSettings.Load(dir.File("none.json")).Profiles);
    }
}
