/*
 * Checks that the engine's wire format carries data through bytes unchanged, and checks the
 * engine's pure helpers. MassingWire.Request and ReadRequest move an input, a print profile,
 * options and a detail limit. Result and ReadResult do the same for a build result, and each
 * reader throws InvalidDataException on bytes of the other kind. MassingEngine is checked for
 * scaling captured millimetres into print bounds, for an inclusive bed fit, and for writing and
 * parsing opening codes.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: the engine's wire format (MassingWire).</summary>
public class MassingWireTests
{
    [Fact]
    public void Request_survives_a_write_and_read()
    {
        // Fills in the optional parts a bare capture would leave out (rail path, kept underside, a
        // problem, an opening choice, section view), so the round trip has to carry each of them.
        var input = new MassingInput([new SourceMesh("k", 7, "Railings", "Rail", [0, 0, 0, 1, 0, 0, 0, 1, 0], KeepUnderside: true, RailPath: [0, 0, 1, 5, 0, 1])],
            [new SourceProblem("p", 8, "Doors", "Door", "No solid", true)], new Point3(1, 2, 3), 4,
            new Bounds(0, 0, 0, 9, 9, 9), [new OpeningChoice(1, 2, 3, true)], SectionView: true);
        var profile = new PrintProfile(150, 220, 220, 250, 1.0, 0.6, "Prusa MK4S");
        var options = new MassingOptions(PitchMm: 0.25, PlanModel: true, Railings: RailingStyle.AsModelled);

        // The fourth argument is the detail limit, and it comes back as a long, which the tuple
        // below compares against 12345L.
        var (inBack, profileBack, optionsBack, maxDetail) = MassingWire.ReadRequest(MassingWire.Request(input, profile, options, 12345));

        Assert.Equal((profile, options, 12345L), (profileBack, optionsBack, maxDetail));
        Assert.Equal((input.OriginMm, input.ClipMm, true), (inBack.OriginMm, inBack.ClipMm, inBack.SectionView));
        Assert.Equal(input.Meshes[0].RailPath, inBack.Meshes[0].RailPath);
        Assert.True(inBack.Meshes[0].KeepUnderside);
        Assert.Equal(input.Problems, inBack.Problems);
        Assert.Equal(input.Openings, inBack.Openings);
    }

    [Fact]
    public void Result_survives_a_write_and_read()
    {
        var result = Shapes.Result(Shapes.Box(0, 0, 0, 5, 5, 5)) with
        {
            Notes = [new MassingNote("thin", MassingNoteKind.Decision, "Thin", "Walls thickened", [11, 12])],
            Stages = [new MassingStage(1, 0.5)],
            Kit = [new KitPiece(1, 99, "Sofa", "Level 1", 2, true, true, false)],
            OverhangAmount = 17,
        };

        var back = MassingWire.ReadResult(MassingWire.Result(result));

        Assert.Equal(result.Tiles[0].Check, back.Tiles[0].Check);
        Assert.Equal(result.Tiles[0].Mesh.Indices, back.Tiles[0].Mesh.Indices);
        Assert.Equal((result.PrintBoundsMm, 17L), (back.PrintBoundsMm, back.OverhangAmount));
        // Element ids come back as longs.
        Assert.Equal([11L, 12L], back.Notes[0].ElementIds);
        Assert.Equal(result.Stages, back.Stages);
        Assert.Equal(result.KitPieces, back.KitPieces);
        // The furniture mesh is absent after the round trip.
        Assert.Null(back.Preview.FurnitureMesh);
    }

    [Fact]
    public void ReadRequest_and_ReadResult_refuse_the_other_kind()
    {
        var result = MassingWire.Result(Shapes.Result(Shapes.Box(0, 0, 0, 1, 1, 1)));
        // Bytes of a written result are refused by the request reader, and eight zero bytes are
        // refused by the result reader.
        Assert.Throws<InvalidDataException>(() => MassingWire.ReadRequest(result));
        Assert.Throws<InvalidDataException>(() => MassingWire.ReadResult(new byte[8]));
    }
}

/// <summary>Job: print bounds, bed fit and opening codes (MassingEngine.PrintBounds / Fits / OpeningCode).</summary>
public class MassingEngineTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);

    [Fact]
    public void PrintBounds_scales_the_captured_millimetres_and_Fits_takes_an_exact_fit()
    {
        // The vertices span 0 to 25600 in X, 0 to 2000 in Y and 0 to 3000 in Z; at 1:100 these
        // become 256, 20 and 30 mm, with the minimum corner at the origin.
        var input = new MassingInput([new SourceMesh("k", 1, "Walls", "Wall", [1000, 0, 0, 25600, 2000, 0, 0, 0, 3000])], [], new Point3(0, 0, 0), 1);

        var bounds = MassingEngine.PrintBounds(input, Profile);

        Assert.Equal(new Bounds(0, 0, 0, 256, 20, 30), bounds);
        // 256 equals the bed width and still fits, so the fit is inclusive; the next line shows
        // 0.1 mm more fails.
        Assert.True(MassingEngine.Fits(bounds, Profile));
        Assert.False(MassingEngine.Fits(bounds with { MaxX = 256.1 }, Profile));
        Assert.Throws<ArgumentException>(() => MassingEngine.PrintBounds(input with { Meshes = [] }, Profile));
    }

    [Fact]
    public void OpeningCode_rounds_to_whole_millimetres_and_reads_back()
    {
        // 12.6 rounds to 13 and -3.2 to -3, and the flag true is written as 1.
        var code = MassingEngine.OpeningCode(12.6, -3.2, 0, true);

        Assert.Equal("Opening|13|-3|0|1", code);
        // The parsed flag comes from the second argument, not from the trailing 1 in the code.
        Assert.Equal(new OpeningChoice(13, -3, 0, false), MassingEngine.ParseOpeningCode(code, false));
        // A code with a different prefix parses to null.
        Assert.Null(MassingEngine.ParseOpeningCode("Door|1|2|3|1", true));
    }
}
