/*
 * The editor's undo and redo, and the redo stack emptied by a new step.
 */
using BravaNo.Editor;
using Xunit;

namespace BravaNo.Tests;

public class UndoStackTests
{
    [Fact]
    public void UndoAndRedoRunTheStepsInOrder()
    {
        var log = new List<string>();
        var stack = new UndoStack();
        stack.Push(() => log.Add("redo 1"), () => log.Add("undo 1"));
        stack.Push(() => log.Add("redo 2"), () => log.Add("undo 2"));

        stack.Undo();
        stack.Undo();
        stack.Undo();
        stack.Redo();
        Assert.Equal(new[] { "undo 2", "undo 1", "redo 1" }, log);
        Assert.True(stack.CanUndo);
        Assert.True(stack.CanRedo);
    }

    [Fact]
    public void NewStepEmptiesTheRedoStack()
    {
        var stack = new UndoStack();
        stack.Push(() => { }, () => { });
        stack.Undo();
        stack.Push(() => { }, () => { });
        Assert.False(stack.CanRedo);
    }
}
