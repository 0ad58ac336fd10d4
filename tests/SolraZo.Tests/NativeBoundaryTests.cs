/*
 * Checks paths that go through MassingEngine.Build and through licence and file state. A 10 m box
 * built at 1:100 and 0.5 mm pitch must come out as an exportable 12-triangle tile, which
 * MassingStl.WriteWhole writes as a verified 100 mm cube. Cancellation, a detail limit and an
 * empty mesh must surface as OperationCanceledException, as MassingTooLargeException with a
 * workable suggested pitch, and as ArgumentException. LicenseGate must report a signed-out state
 * that cannot save and must refuse activation, and the connection record must survive a save and
 * load through the file named by an environment variable.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: building the print model through the native engine (MassingEngine.Build).</summary>
public class MassingEngineBuildTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);
    static readonly MassingOptions Options = new(PitchMm: 0.5);

    /// <summary>A closed 10 m box in model millimetres, wound outward.</summary>
    static MassingInput Box(float size = 10000)
    {
        // Unit-cube corners and their 12 triangles; each face index expands to its corner scaled
        // by size, giving 36 unshared vertices, or 108 floats.
        int[][] corners = { new[] { 0, 0, 0 }, new[] { 1, 0, 0 }, new[] { 1, 1, 0 }, new[] { 0, 1, 0 },
                            new[] { 0, 0, 1 }, new[] { 1, 0, 1 }, new[] { 1, 1, 1 }, new[] { 0, 1, 1 } };
        int[] faces = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
                        1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
        var xyz = faces.SelectMany(c => corners[c].Select(v => v * size)).ToArray();
        return new MassingInput(new[] { new SourceMesh("box", 1, "Walls", "Box", xyz) },
            Array.Empty<SourceProblem>(), new Point3(0, 0, 0), 1);
    }

    [Fact]
    public void Build_on_a_closed_box_gives_an_exportable_tile_that_WriteWhole_writes_and_verifies()
    {
        var result = MassingEngine.Build(Box(), Profile, Options, null, CancellationToken.None);
        Assert.True(result.Exportable);
        // Build keeps the box at its 12 triangles.
        Assert.Equal(12, result.Triangles);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".stl");
        try
        {
            var summary = MassingStl.WriteWhole(path, result);
            Assert.True(summary.Verified.Watertight);
            // 10000 mm at 1:100 is 100 mm a side, so the volume below is 100³ = 1,000,000 mm³.
            Assert.Equal(100, summary.DimensionsMm.X, 3);
            Assert.Equal(1_000_000, summary.Verified.VolumeMm3, 0);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Build_maps_the_engines_cancelled_too_large_and_bad_input_answers()
    {
        // A token that is already cancelled makes Build throw.
        Assert.Throws<OperationCanceledException>(() =>
            MassingEngine.Build(Box(), Profile, Options, null, new CancellationToken(true)));
        // 12 triangles, but a 100 mm print at 0.5 mm takes 200³ cells: at the suggested pitch it builds.
        var tooLarge = Assert.Throws<MassingTooLargeException>(() =>
            MassingEngine.Build(Box(), Profile, Options, null, CancellationToken.None, maxDetail: 1_000_000));
        // A pitch of 1.0 mm gives 100 cells a side, and 100³ = 1,000,000 cells meets the limit;
        // the range allows a small round-up.
        Assert.InRange(tooLarge.SuggestedPitch, 1.0, 1.01);
        // Building at the suggested pitch under the same limit must not throw.
        MassingEngine.Build(Box(), Profile, new MassingOptions(PitchMm: tooLarge.SuggestedPitch), null, CancellationToken.None, maxDetail: 1_000_000);
        // A mesh with no coordinates is bad input.
        var empty = new MassingInput(new[] { new SourceMesh("none", 2, "Walls", "Empty", Array.Empty<float>()) },
            Array.Empty<SourceProblem>(), new Point3(0, 0, 0), 1);
        Assert.Throws<ArgumentException>(() =>
            MassingEngine.Build(empty, Profile, Options, null, CancellationToken.None));
    }
}

/// <summary>Job: the licence check that decides whether saving goes through (LicenseGate).</summary>
public class LicenseGateTests
{
    [Fact]
    public void Status_is_unpaid_and_cannot_save()
    {
        var status = LicenseGate.Status();
        Assert.Equal(LicenseState.SignedOut, status.State);
        Assert.False(status.CanSave);
    }

    [Fact]
    public void Activate_refuses_any_key_with_the_engines_message()
    {
        var refused = Assert.Throws<InvalidOperationException>(() => LicenseGate.Activate("any key"));
        // The refusal carries this exact message text.
        Assert.Equal("This key cannot be activated.", refused.Message);
    }
}

/// <summary>Job: remembering the quote-service connection in its protected file (AlrevioConnection).</summary>
public class AlrevioConnectionFileTests
{
    [Fact]
    public void Save_then_Load_round_trips_through_the_protected_file()
    {
        // The file sits in a new GUID-named folder, and deleting that folder afterwards only
        // succeeds because Save created it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "alrevio-connection.dat");
        // The environment variable points the connection file at this temporary path.
        Environment.SetEnvironmentVariable("SOLRAZO_ALREVIO_CONNECTION", path);
        try
        {
            new AlrevioConnection("AB12CD34EF56", "Studio", "ALREVIO").Save();
            // Record equality compares every field read back from the file.
            Assert.Equal(new AlrevioConnection("AB12CD34EF56", "Studio", "ALREVIO"), AlrevioConnection.Load());
        }
        finally
        {
            // Environment variables are process-wide, so this one is cleared before the folder is
            // removed.
            Environment.SetEnvironmentVariable("SOLRAZO_ALREVIO_CONNECTION", null);
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
