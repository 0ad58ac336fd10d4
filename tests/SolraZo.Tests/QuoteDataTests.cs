/*
 * Pins the pure quote helpers that need no network. These are measuring a finished print at a
 * scale, counting kept and left-out elements by category, cleaning a typed connection code,
 * describing a quote's state as one line, and locating the slicer from package names, an alias
 * path, a version string and an icon string. Each test builds its inputs directly. The slicer
 * search takes a file-exists predicate, so these tests never touch the disk.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: measuring a print for a quote (AlrevioMeasure.From).</summary>
public class AlrevioMeasureTests
{
    [Fact]
    public void From_gives_the_real_size_in_metres_and_volume_in_cubic_metres()
    {
        // A 200 × 100 × 50 mm box at scale 100 gives 20 × 10 × 5 m, so size is model millimetres
        // times scale divided by 1000. Volume follows as 20 × 10 × 5 = 1000 m³.
        var measure = AlrevioMeasure.From(Shapes.Result(Shapes.Box(0, 0, 0, 200, 100, 50)), 100);

        Assert.Equal([20.0, 10.0, 5.0], measure.SizeM);
        // The last argument compares to six decimal places, which absorbs floating-point rounding
        // in the cube of the scale.
        Assert.Equal(1000, measure.VolumeM3, 6);
        Assert.Equal(100, measure.RefScale);
    }
}

/// <summary>Job: what the quote says was kept or left out (AlrevioContents.From).</summary>
public class AlrevioContentsTests
{
    /// <summary>
    /// Only the id, category and choice vary between rows, and the other fields are fixed filler
    /// that the counts ignore.
    /// </summary>
    static ScopeDecision Row(long id, string category, ScopeChoice c) => new(id, category, "F", "T", c, "");

    [Fact]
    public void From_counts_distinct_elements_per_category_kept_and_left_out()
    {
        // Element 1 appears twice, as Include and as Review, yet counts once. " Walls " is trimmed
        // and joins Walls, giving 2, and a blank category falls under "Other". A negative
        // unreadable count of -2 comes back as 0.
        var contents = AlrevioContents.From([Row(1, "Walls", ScopeChoice.Include), Row(1, "Walls", ScopeChoice.Review),
            Row(2, " Walls ", ScopeChoice.Include), Row(3, " ", ScopeChoice.Include), Row(4, "Doors", ScopeChoice.Exclude)], -2);

        Assert.Equal([new AlrevioCategory("Walls", 2), new AlrevioCategory("Other", 1)], contents.Included);
        Assert.Equal([new AlrevioCategory("Doors", 1)], contents.LeftOut);
        Assert.Equal(0, contents.Unreadable);
    }
}

/// <summary>Job: reading a typed connection code (AlrevioConnection.Clean).</summary>
public class AlrevioConnectionTests
{
    [Fact]
    public void Clean_drops_separators_and_upper_cases_the_code()
    {
        // The hyphen and the space are removed and the letters upper-cased, leaving the 12
        // characters.
        Assert.Equal("AB12CD34EF56", AlrevioConnection.Clean("ab12-cd34 ef56"));
    }

    [Fact]
    public void Clean_refuses_short_long_and_non_latin_codes()
    {
        // After cleaning this is 8 characters, too short. The 15-character code used in the
        // service tests is accepted, so the valid length range covers both 12 and 15.
        Assert.Null(AlrevioConnection.Clean("AB12-CD3"));
        Assert.Null(AlrevioConnection.Clean(new string('A', 25)));
        Assert.Null(AlrevioConnection.Clean("ÄB12CD34EF56"));
        // Null input gives null rather than throwing.
        Assert.Null(AlrevioConnection.Clean(null));
    }
}

/// <summary>Job: saying where a quote stands (AlrevioStatus.Describe).</summary>
public class AlrevioStatusTests
{
    /// <summary>
    /// The id, project name, currency and flag are fixed. The trailing values list the scales whose
    /// print file has already been sent.
    /// </summary>
    static AlrevioStatus Status(string status, double? scale = null, double? price = null, string? check = null, params double[] sent) =>
        new("q1", "House", status, scale, price, "EUR", false, sent, check);

    [Fact]
    public void Describe_gives_state_choice_price_check_and_file()
    {
        // Clauses are joined with " · ". The chosen scale carries the price with a thousands
        // separator, and the file clause says sent because 100, the chosen scale, is in the sent
        // list.
        Assert.Equal("paid · client chose 1:100, EUR 1,250 · client says the model looks right · print file sent",
            Status("paid", 100, 1250, "ok", 100).Describe());
    }

    [Fact]
    public void Describe_names_what_is_still_open_and_shows_an_unknown_state_as_it_is()
    {
        // A new quote adds a clause for the missing scale, while a state with no known wording is
        // printed as given and gets no further clauses.
        Assert.Equal("not opened yet · no scale chosen yet", Status("new").Describe());
        Assert.Equal("cancelled", Status("cancelled").Describe());
        // With no price, the scale clause stops at 1:200. The file is "not sent yet" because only
        // 100 was sent, so sending is judged against the chosen scale.
        Assert.Equal("on hold · client chose 1:200 · client says something is missing · print file not sent yet",
            Status("on hold", 200, null, "missing", 100).Describe());
    }
}

/// <summary>Job: finding OrcaSlicer on this machine (OrcaSlicerFinder).</summary>
public class OrcaSlicerFinderTests
{
    const string Alias = @"C:\Users\a\AppData\Local\Microsoft\WindowsApps\orca-slicer.exe";
    const string Icon = @"""C:\Apps\OrcaSlicer\orca-slicer.exe"",0";
    static readonly string[] Packages = ["OrcaSlicer.OrcaSlicer_2.3.0.0_x64__8wekyb", "OrcaSlicer.OrcaSlicer_2.5.1.0_x64__8wekyb", "Other.App_9.0.0.0_x64__1"];

    [Fact]
    public void Find_takes_the_newest_of_the_store_package_and_the_desktop_install()
    {
        var files = new HashSet<string> { Alias, @"C:\Apps\OrcaSlicer\orca-slicer.exe" };

        var found = OrcaSlicerFinder.Find(Packages, Alias, "2.4.0-beta", Icon, null, files.Contains);

        Assert.Equal((Alias, new Version(2, 5, 1, 0), true), (found!.Exe, found.Version, found.Store));
        Assert.True(found.OpensPlates);
        Assert.False(OrcaSlicerFinder.Find(Packages, Alias, "3.0", Icon, null, files.Contains)!.Store);
    }

    [Fact]
    public void Find_skips_a_dangling_alias_and_falls_back_to_program_files()
    {
        var usual = Path.Combine(@"C:\Program Files", "OrcaSlicer", "orca-slicer.exe");

        // Only the Program Files path exists, so the alias and the icon's exe are skipped. With no
        // version string the result carries version 0.0.
        var found = OrcaSlicerFinder.Find(Packages, Alias, null, Icon, @"C:\Program Files", usual.Equals);

        Assert.Equal((usual, new Version(0, 0), false), (found!.Exe, found.Version, found.Store));
        // Nothing exists and no Program Files root is given, so there is no result.
        Assert.Null(OrcaSlicerFinder.Find(Packages, Alias, null, Icon, null, _ => false));
        // An icon string that points at an .ico rather than an exe yields no desktop path.
        Assert.Null(OrcaSlicerFinder.DesktopExe(@"C:\Apps\OrcaSlicer\orca.ico,0"));
    }
}
