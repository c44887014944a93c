/*
 * Court jobs through the services as AddBrinoMexCore joins them: the directory tree, a
 * court's address, phone and notes, and courts and circuits added, renamed and disabled
 * through the lookup lists with their usage, and the parent and length rules they rest on.
 */
using BrinoMex.Core.Cases;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.Courts;
using BrinoMex.Core.Sessions;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Records;

/// <summary>
/// The tests find seeded courts, circuits and degrees by their default codes through LookupAsync,
/// so they depend on the seed holding those codes.
/// </summary>
public class CourtsTests
{
    [Fact]
    public async Task Tree_GroupsSeededCourtsUnderTheirDegree_WithCircuits()
    {
        using var h = await StartAsync();
        var tree = await h.Get<ICourtDirectoryService>().GetTreeAsync(false);

        // Degrees come in the order first, appeal, cassation, and each court sits under its degree
        // together with its court type and circuits.
        Assert.Equal(["first", "appeal", "cassation"], tree.Select(d => d.Degree!.Code));
        var general = tree[0].Courts.Single();
        Assert.Equal("general_court", general.Court.Code);
        Assert.Equal("general", general.CourtType!.Code);
        Assert.Equal(3, general.Circuits.Count);
    }

    [Fact]
    public async Task SaveInfo_StoresAddressPhoneNotes_RefusesTooLong()
    {
        using var h = await StartAsync();
        var directory = h.Get<ICourtDirectoryService>();
        var court = await h.LookupAsync("Courts", "appeal_court");

        // The address has spaces around it and the notes are blank; the second save then replaces
        // all three values, so only the later ones are expected.
        Assert.True((await directory.SaveInfoAsync(court, " شارع الخليج ", "22223333", "  ")).Success);
        Assert.True((await directory.SaveInfoAsync(court, "شارع الخليج", "22224444", "الدور 2")).Success);
        var info = (await directory.GetTreeAsync(false)).SelectMany(d => d.Courts).Single(c => c.Court.Id == court).Info;
        Assert.Equal(("شارع الخليج", "22224444", "الدور 2"), (info.Address, info.Phone, info.Notes));

        // An address of 501 characters is refused and reported under the name-length key.
        Fails(await directory.SaveInfoAsync(court, new string('x', 501), null, null), "Err_NameTooLong");
    }

    [Fact]
    public async Task CourtsAndCircuits_AddedRenamedDisabled_AndTheTreeFollows()
    {
        using var h = await StartAsync();
        var lookups = h.Get<ILookupService>();
        var directory = h.Get<ICourtDirectoryService>();
        // A court needs both parents: ParentId is its court type and SecondaryParentId its
        // litigation degree.
        var court = Ok(await lookups.AddAsync("Courts", new LookupItemInput
        {
            NameAr = "محكمة الجهراء", ParentId = await h.LookupAsync("CourtTypes", "summary"),
            SecondaryParentId = await h.LookupAsync("LitigationDegrees", "first"),
        }));
        // Only the court type is given here, so the missing degree is reported as a missing
        // parent.
        Fails(await lookups.AddAsync("Courts", new LookupItemInput { NameAr = "محكمة", ParentId = court.ParentId }), "Err_ParentRequired");
        var circuit = Ok(await lookups.AddAsync("Circuits", new LookupItemInput { NameAr = "الدائرة الأولى", ParentId = court.Id }));
        Assert.True((await lookups.UpdateAsync("Circuits", circuit.Id, new LookupItemInput { NameAr = "دائرة الإيجارات", ParentId = court.Id })).Success);

        // The new court was placed under the "first" degree, which is the first node of the tree.
        var node = (await directory.GetTreeAsync(false))[0].Courts.Single(c => c.Court.Id == court.Id);
        Assert.Equal("دائرة الإيجارات", node.Circuits.Single().NameAr);

        var c = await h.CaseAsync((await h.ClientAsync()).Id);
        Assert.True((await h.Get<ICaseService>().SaveStageAsync(c.Id, new CaseStage { DegreeId = court.SecondaryParentId, CourtId = court.Id })).Success);
        // The session gives no court and takes it from the case's current stage, as SessionsTests
        // expects; the stage and this session are the records behind the usage checked next.
        Ok(await h.Get<ISessionService>().CreateAsync(new CourtSession { CaseId = c.Id, Date = DateTime.Today.AddDays(1) }));
        Assert.Equal(new LookupUsage(2, 1), await lookups.GetUsageAsync("Courts", court.Id));

        // Disabling hides the court from the tree unless disabled items are asked for, and
        // circuits can no longer be added under it.
        Assert.True((await lookups.SetActiveAsync("Courts", court.Id, false)).Success);
        Assert.DoesNotContain((await directory.GetTreeAsync(false)).SelectMany(d => d.Courts), c => c.Court.Id == court.Id);
        Assert.Contains((await directory.GetTreeAsync(true)).SelectMany(d => d.Courts), c => c.Court.Id == court.Id);
        Fails(await lookups.AddAsync("Circuits", new LookupItemInput { NameAr = "أخرى", ParentId = court.Id }), "Err_ParentDisabled");
    }
}
