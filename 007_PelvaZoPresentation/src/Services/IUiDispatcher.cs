/*
 * Runs an action through the UI dispatcher and returns a task to await.
 */
using System;
using System.Threading.Tasks;

namespace PelvaZo.Presentation.Services;

public interface IUiDispatcher
{
    Task InvokeAsync(Action action);
}
