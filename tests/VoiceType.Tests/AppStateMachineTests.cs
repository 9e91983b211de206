/*
 * Drives the real state machine through one dictation cycle, Idle, Recording, Processing, Done and
 * back to Idle, and checks two things: every pair outside that cycle is refused, and StateChanged
 * fires once for each accepted step only.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VoiceType.Application.StateMachine;
using VoiceType.Domain.Enums;
using Xunit;

namespace VoiceType.Tests;

public class AppStateMachineTests
{
    [Fact]
    public void FollowsTheCycleAndRejectsOtherPairs()
    {
        var machine = new AppStateMachine(NullLogger<AppStateMachine>.Instance);
        var raised = new List<AppState>();
        // Refused transitions raise nothing, so the seven attempts below leave exactly four
        // entries in raised.
        machine.StateChanged += raised.Add;

        Assert.False(machine.TransitionTo(AppState.Idle));           // остаться в том же состоянии
        Assert.False(machine.TransitionTo(AppState.Done));           // Idle → Done минуя запись
        Assert.True(machine.TransitionTo(AppState.Recording));
        Assert.True(machine.TransitionTo(AppState.Processing));
        Assert.True(machine.TransitionTo(AppState.Done));
        Assert.False(machine.TransitionTo(AppState.Recording));      // Done ведёт только в Idle
        Assert.True(machine.TransitionTo(AppState.Idle));

        Assert.Equal(AppState.Idle, machine.CurrentState);
        Assert.Equal(new[] { AppState.Recording, AppState.Processing, AppState.Done, AppState.Idle }, raised);
    }
}
