using System.Collections.Concurrent;
using System.Text.Json;

namespace Platzpruefer;

/// <summary>
/// Value equality compares Match, Reason and CanApply together.
/// </summary>
public record MatchProposal(ChatInfo Match, string Reason, bool CanApply);
