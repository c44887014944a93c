/*
 * Archive and restore of a business record: the reason is trimmed, a blank reason is stored as
 * null, and restore clears every archive field.
 */
using BrinoMex.Core.Common;
using BrinoMex.Core.Tasks;

namespace BrinoMex.Tests.Core;

public class ArchiveRulesTests
{
    [Fact]
    public void Archive_TrimsReason_BlankIsNull_RestoreClears()
    {
        var user = Guid.NewGuid();
        var task = new OfficeTask();

        ArchiveRules.Archive(task, user, "  done  ");
        Assert.True(task.IsArchived);
        Assert.Equal("done", task.ArchiveReason);
        Assert.Equal(user, task.ArchivedBy);
        Assert.NotNull(task.ArchivedAt);

        ArchiveRules.Archive(task, user, "   ");
        Assert.Null(task.ArchiveReason);

        ArchiveRules.Restore(task);
        Assert.False(task.IsArchived);
        Assert.Null(task.ArchivedAt);
        Assert.Null(task.ArchivedBy);
    }
}
