/*
 * Keeps paired redo/undo actions on two stacks. Undo runs the newest step's undo action and moves
 * that step to the redo stack, and Redo does the reverse. Changed fires after every change,
 * including an empty Clear, so listeners can re-read CanUndo and CanRedo.
 */
using System;
using System.Collections.Generic;

namespace BravaNo.Editor;

/// <summary>Editor-level undo/redo: discrete, user-triggered steps only.</summary>
public sealed class UndoStack
{
    private readonly Stack<(Action Redo, Action Undo)> _undo = new();
    private readonly Stack<(Action Redo, Action Undo)> _redo = new();

    public event Action? Changed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Only records a step the caller has already applied; redo is not run here. A new step empties
    /// the redo stack.
    /// </summary>
    public void Push(Action redo, Action undo)
    {
        _undo.Push((redo, undo));
        _redo.Clear();
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var step = _undo.Pop();
        step.Undo();
        _redo.Push(step);
        Changed?.Invoke();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var step = _redo.Pop();
        step.Redo();
        _undo.Push(step);
        Changed?.Invoke();
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke();
    }
}
