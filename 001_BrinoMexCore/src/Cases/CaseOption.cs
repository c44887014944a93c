/*
 * A selectable case entry whose display text joins its number and subject.
 */
using System;

namespace BrinoMex.Core.Cases;

public sealed record CaseOption(Guid Id, string Number, string Subject)
{
    public override string ToString() => Number + " — " + Subject;
}
