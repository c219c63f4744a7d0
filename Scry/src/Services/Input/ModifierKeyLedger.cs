using System.Collections.Generic;
using System.Linq;

namespace Scry.Services.Input;

/// <summary>
/// The controller's read on which modifier keys the local computer is holding.
/// </summary>
/// <remarks>
/// Two sources, kept in step. The raw key events give left/right-exact presses and
/// releases. The platform's modifier flags report one bit per <em>family</em> — the Shift
/// bit means either <c>ShiftLeft</c> or <c>ShiftRight</c>. When a flag is set and no key of
/// that family is in the ledger yet, the family's left key is assumed.
/// </remarks>
public sealed class ModifierKeyLedger
{
    /// <summary>
    /// A list, not a set, because ReleaseAll needs press order. The Contains checks before each Add
    /// keep any code from appearing twice.
    /// </summary>
    private readonly List<string> _held = new();

    /// <summary>
    /// The modifiers the local computer is holding, in the order they went down.
    /// </summary>
    public IReadOnlyList<string> Held => _held;

    /// <summary>
    /// True before any modifier is seen and again after ReleaseAll or a Reconcile whose flags are
    /// all clear.
    /// </summary>
    public bool IsEmpty => _held.Count == 0;

    /// <summary>The held modifiers as <see cref="KeyTable.ModifierBit"/> bits.</summary>
    public int Mask
    {
        get
        {
            int mask = 0;
            foreach (string code in _held)
            {
                mask |= KeyTable.Bit(KeyTable.FamilyOf(code));
            }
            return mask;
        }
    }

    /// <summary>
    /// Applies a raw key event, then reconciles against the flags so the two sources agree.
    /// </summary>
    /// <returns>The change to send, in order: release first, then press.</returns>
    public Change Apply(string code, bool isDown, int flags)
    {
        // A key with no modifier bit changes nothing by itself. Only the flags are reconciled.
        int bit = KeyTable.Bit(KeyTable.FamilyOf(code));
        if (bit == 0)
        {
            return Reconcile(flags);
        }

        var release = new List<string>();
        var press = new List<string>();

        // A repeated key-down for a key already held produces no press, so auto-repeat sends
        // nothing twice.
        if (isDown)
        {
            if (!_held.Contains(code))
            {
                _held.Add(code);
                press.Add(code);
            }
        }
        else if (_held.Remove(code))
        {
            release.Add(code);
        }

        // The key event is authoritative for its own family: the family counts as down
        // exactly while one of its keys is still in the ledger.
        int effective = Families.First(f => f.Bit == bit).Keys.Any(_held.Contains)
            ? flags | bit
            : flags & ~bit;

        // The event's own family now follows the ledger and the others follow the platform flags.
        // Example: ShiftRight goes up while ShiftLeft stays held, so the Shift bit is kept and
        // nothing more is released. First throws if a code's bit matches no family in Families.
        Change rest = Reconcile(effective);
        release.AddRange(rest.Release);
        press.AddRange(rest.Press);
        // All releases come before all presses, including those found while reconciling.
        return new Change(release, press);
    }

    /// <summary>
    /// Makes the ledger agree with the platform's modifier flags, returning what changed.
    /// </summary>
    public Change Reconcile(int flags)
    {
        var release = new List<string>();
        var press = new List<string>();

        foreach (Family family in Families)
        {
            // The keys of this family that are already held, in Families order.
            List<string> held = family.Keys.Where(_held.Contains).ToList();

            if ((flags & family.Bit) != 0)
            {
                // Down, and not yet accounted for under either side of the family.
                if (held.Count == 0)
                {
                    // The flags can't say which side is down, so the left key stands in for the
                    // family.
                    _held.Add(family.Send);
                    press.Add(family.Send);
                }
            }
            else
            {
                // A clear flag releases both sides of the family, even a right key that went down
                // by its own event.
                foreach (string code in held)
                {
                    _held.Remove(code);
                    release.Add(code);
                }
            }
        }

        // When nothing changed, this returns the shared None instance rather than a new empty
        // change.
        return release.Count == 0 && press.Count == 0
            ? Change.None
            : new Change(release, press);
    }

    /// <summary>
    /// Releases everything held, most recently pressed first.
    /// </summary>
    public IReadOnlyList<string> ReleaseAll()
    {
        // Keys are released in reverse press order, so a chord unwinds from its last key back to
        // its first.
        var released = _held.AsEnumerable().Reverse().ToList();
        _held.Clear();
        return released;
    }

    /// <summary>
    /// Whether a modifier of the given bit is currently held.
    /// </summary>
    public bool Holds(int bit) => _held.Any(k => KeyTable.Bit(KeyTable.FamilyOf(k)) == bit);

    /// <summary>Seeds the ledger without producing a change.</summary>
    internal void Add(string code)
    {
        if (!_held.Contains(code))
        {
            _held.Add(code);
        }
    }

    internal bool Remove(string code) => _held.Remove(code);

    /// <summary>
    /// Each family pairs one flag bit with its left key, which is the key assumed when only the
    /// flag is known, and with both of its member keys.
    /// </summary>
    private static readonly Family[] Families =
    {
        new(0x20000, "ShiftLeft",
            new[] { "ShiftLeft", "ShiftRight" }),
        new(0x40000, "ControlLeft",
            new[] { "ControlLeft", "ControlRight" }),
        new(0x80000, "AltLeft",
            new[] { "AltLeft", "AltRight" }),
        new(0x100000, "MetaLeft",
            new[] { "MetaLeft", "MetaRight" }),
    };

    /// <summary>The changes that bring the ledger back in line with the flags.</summary>
    public sealed record Change(
        IReadOnlyList<string> Release,
        IReadOnlyList<string> Press)
    {
        /// <summary>
        /// Shared and immutable, so callers may compare against it by reference.
        /// </summary>
        public static readonly Change None = new(System.Array.Empty<string>(), System.Array.Empty<string>());

        public bool IsEmpty => Release.Count == 0 && Press.Count == 0;
    }

    private sealed record Family(int Bit, string Send, string[] Keys);
}
