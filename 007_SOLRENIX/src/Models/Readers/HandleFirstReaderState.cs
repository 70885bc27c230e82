/*
 * Decides whether an external reader must be held back, either because the handle was lifted
 * before any reader interaction began or because the dispenser is busy. ObserveHandle is fed each
 * handle and busy sample and returns the action the caller should apply. TryBeginReaderInteraction
 * asks to start an interaction; it may set or clear a block, but it returns only a yes or no.
 * ResetReaderInteraction ends an interaction. One lock guards all state, and when the feature is
 * disabled, observing clears any block and beginning always succeeds.
 */
namespace SOLRENIX.Models.Readers;

public enum HandleFirstReaderBlockReason
{
    None,
    HandleFirst,
    DispenserBusy
}

public enum HandleFirstReaderAction
{
    None,
    BlockHandleFirst,
    BlockDispenserBusy,
    RestoreHandleFirst,
    RestoreDispenserBusy
}

/// <summary>
/// Arbitrates an optional "handle first" block for external readers.
/// </summary>
public sealed class HandleFirstReaderState
{
    private readonly object gate = new();
    private HandleFirstReaderBlockReason blockReason = HandleFirstReaderBlockReason.None;
    /// <summary>
    /// Set only by a successful TryBeginReaderInteraction; while it is true, a lifted handle does
    /// not cause a HandleFirst block.
    /// </summary>
    private bool readerInteractionStarted;
    /// <summary>
    /// The previous offHook value seen by ObserveHandle, used only to detect hang-ups;
    /// TryBeginReaderInteraction does not update it.
    /// </summary>
    private bool lastOffHook;

    public bool IsBlocked
    {
        get
        {
            lock (gate)
            {
                return blockReason != HandleFirstReaderBlockReason.None;
            }
        }
    }

    public HandleFirstReaderBlockReason BlockReason
    {
        get
        {
            lock (gate)
            {
                return blockReason;
            }
        }
    }

    /// <summary>
    /// Returns the Restore action matching the reason being dropped, so the caller can undo the
    /// block it applied earlier, and also forgets any interaction; callers must already hold gate.
    /// </summary>
    private HandleFirstReaderAction ClearBlock()
    {
        var action = blockReason switch
        {
            HandleFirstReaderBlockReason.HandleFirst => HandleFirstReaderAction.RestoreHandleFirst,
            HandleFirstReaderBlockReason.DispenserBusy => HandleFirstReaderAction.RestoreDispenserBusy,
            _ => HandleFirstReaderAction.None
        };

        blockReason = HandleFirstReaderBlockReason.None;
        readerInteractionStarted = false;

        return action;
    }

    public HandleFirstReaderAction ObserveHandle(bool enabled, bool offHook, bool dispenserBusy)
    {
        lock (gate)
        {
            // For example, a previous value of true and a current offHook of false means the
            // handle was just hung up.
            bool onHookTransition = lastOffHook && !offHook;
            lastOffHook = offHook;

            if (!enabled)
            {
                return ClearBlock();
            }

            // A hang-up with no block and an idle dispenser ends the interaction, so the next lift
            // blocks again.
            if (onHookTransition && blockReason == HandleFirstReaderBlockReason.None && !dispenserBusy)
            {
                readerInteractionStarted = false;
            }

            if (blockReason == HandleFirstReaderBlockReason.DispenserBusy)
            {
                if (dispenserBusy)
                {
                    return HandleFirstReaderAction.None;
                }

                // Busy has ended but the handle is still up with no interaction, so the block
                // moves to HandleFirst instead of being restored.
                if (offHook && !readerInteractionStarted)
                {
                    blockReason = HandleFirstReaderBlockReason.HandleFirst;
                    return HandleFirstReaderAction.BlockHandleFirst;
                }

                return ClearBlock();
            }

            if (blockReason == HandleFirstReaderBlockReason.HandleFirst)
            {
                if (dispenserBusy)
                {
                    blockReason = HandleFirstReaderBlockReason.DispenserBusy;
                    return HandleFirstReaderAction.BlockDispenserBusy;
                }

                // A HandleFirst block stays while the handle is up and clears once it is lowered.
                return offHook ? HandleFirstReaderAction.None : ClearBlock();
            }

            if (dispenserBusy)
            {
                blockReason = HandleFirstReaderBlockReason.DispenserBusy;
                return HandleFirstReaderAction.BlockDispenserBusy;
            }

            if (readerInteractionStarted || !offHook)
            {
                return HandleFirstReaderAction.None;
            }

            blockReason = HandleFirstReaderBlockReason.HandleFirst;
            return HandleFirstReaderAction.BlockHandleFirst;
        }
    }

    public bool TryBeginReaderInteraction(bool enabled, bool offHook, bool dispenserBusy, bool allowExistingInteraction = true)
    {
        lock (gate)
        {
            if (!enabled)
            {
                return true;
            }

            if (allowExistingInteraction && readerInteractionStarted)
            {
                return true;
            }

            // Stale blocks are settled from the given parameters first, since ObserveHandle may
            // not have seen the latest state.
            if (blockReason == HandleFirstReaderBlockReason.HandleFirst && !offHook)
            {
                ClearBlock();
            }
            else if (blockReason == HandleFirstReaderBlockReason.DispenserBusy && !dispenserBusy)
            {
                if (offHook && !readerInteractionStarted)
                {
                    blockReason = HandleFirstReaderBlockReason.HandleFirst;
                }
                else
                {
                    ClearBlock();
                }
            }

            // These refusal paths may set a block but report no action, so the caller learns of it
            // only through IsBlocked or BlockReason.
            if (blockReason != HandleFirstReaderBlockReason.None)
            {
                return false;
            }

            if (dispenserBusy)
            {
                blockReason = HandleFirstReaderBlockReason.DispenserBusy;
                return false;
            }

            if (offHook && !readerInteractionStarted)
            {
                blockReason = HandleFirstReaderBlockReason.HandleFirst;
                return false;
            }

            readerInteractionStarted = true;
            return true;
        }
    }

    /// <summary>
    /// Does nothing when the feature is disabled, and never touches blockReason.
    /// </summary>
    public void ResetReaderInteraction(bool enabled)
    {
        lock (gate)
        {
            if (enabled)
            {
                readerInteractionStarted = false;
            }
        }
    }
}
