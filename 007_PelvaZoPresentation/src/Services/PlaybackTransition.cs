/*
 * Immutable records that carry playback transition inputs, namely mode preferences, and the
 * resulting decision with its candidate, request, boundary event and commit result.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.Services;

public sealed record PlaybackTransitionPreferences(
    string TransitionMode,
    string ReplayGainMode,
    bool NormalizationRequested);

public sealed record PlaybackTransitionDecision(
    PlaybackNavigationCandidate Candidate,
    PlaybackTrackRequest Request,
    PlaybackTransitionEventArgs Boundary,
    NavigationCommitResult CommitResult,
    bool AlreadyPlaying,
    Exception? PersistenceError = null);
