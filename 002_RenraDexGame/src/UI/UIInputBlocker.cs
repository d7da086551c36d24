using System;
using System.Collections.Generic;

namespace RenraDex.Game.UI;

/// <summary>
/// Global UI input blocking system to prevent issues with UI artifacts that can
/// trigger wrongful UI movements, map movements, or skill activations.
///
/// Rule: When the mouse is over ANY UI artifact, including UI artifacts that
/// are not visible, this blocker will prevent all UI events from firing.
/// </summary>
public static class UIInputBlocker
{
    private static readonly List<Func<int, int, bool>> _mouseOverChecks = new();
    private static readonly List<Func<bool>> _blockAllChecks = new();

    /// <summary>
    /// Register a function that checks if the mouse is over a UI element.
    /// Call this from UI window Draw/Update methods when they have mouse input focus.
    /// </summary>
    public static void RegisterMouseOverCheck(Func<int, int, bool> check)
    {
        // Duplicates are compared by delegate equality. A fresh lambda on each registration is a
        // different delegate and will be added again, and Unregister can only remove the same
        // instance.
        if (!_mouseOverChecks.Contains(check))
            _mouseOverChecks.Add(check);
    }

    /// <summary>
    /// Unregister a mouse-over check when a UI element loses focus.
    /// </summary>
    public static void UnregisterMouseOverCheck(Func<int, int, bool> check)
    {
        _mouseOverChecks.Remove(check);
    }

    /// <summary>
    /// Register a function that checks if ALL UI should be blocked.
    /// This is for things like script-driven instructions that need to pause the game.
    /// </summary>
    public static void RegisterBlockAllCheck(Func<bool> check)
    {
        if (!_blockAllChecks.Contains(check))
            _blockAllChecks.Add(check);
    }

    /// <summary>
    /// Unregister a blocking check when it no longer applies.
    /// </summary>
    public static void UnregisterBlockAllCheck(Func<bool> check)
    {
        _blockAllChecks.Remove(check);
    }

    /// <summary>
    /// Check if any UI element is blocking input at the given coordinates.
    /// Returns true if input should be blocked.
    /// </summary>
    public static bool IsMouseOverUI(int mouseX, int mouseY)
    {
        // Check for global blocks first (e.g., from instructions)
        foreach (var blockCheck in _blockAllChecks)
        {
            // A throwing check counts as not blocking, so one broken panel cannot freeze all
            // input.
            try
            {
                if (blockCheck())
                    return true;
            }
            catch { }
        }

        // Check for specific UI element hit tests
        foreach (var mouseCheck in _mouseOverChecks)
        {
            try
            {
                if (mouseCheck(mouseX, mouseY))
                    return true;
            }
            catch { }
        }

        return false;
    }

    /// <summary>
    /// Clear all registered checks. Call when switching maps or disconnecting.
    /// </summary>
    public static void Clear()
    {
        // This drops every registration, including those of panels that stay open. They must
        // register again before they block input.
        _mouseOverChecks.Clear();
        _blockAllChecks.Clear();
    }
}
