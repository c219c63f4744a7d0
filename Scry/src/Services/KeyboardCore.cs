/*
 * Turns local key and text events into wire messages for a remote peer, handed to the send
 * callback given at construction. KeyDown and KeyUp track ordinary keys in one set and physically
 * held modifiers in another. Modifier state goes through a ModifierLedger, whose changes
 * SendChange writes out with releases before presses. When the host platform uses the Mac modifier
 * layout, each modifier change rebuilds the whole wanted set instead of applying one key.
 * ReleaseAll, SendItem and the escape chord flush what the peer may still hold, while ForgetHeld
 * only clears local state, and CommitText sends text either as text-input messages or as key taps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scry.Services;

// The platform-independent core of the forwarded keyboard. Everything here
// runs with no GTK, no SkiaSharp and no UI thread.
public sealed class KeyboardCore
{
   /// <summary>
   /// All three callbacks are required, and the platform and text-input ones are read again on
   /// every call, so a change of host takes effect without building a new core.
   /// </summary>
   public KeyboardCore(Action<Wire> send, Func<string> hostPlatform, Func<bool> hostTextInput)
   {
      _send = send ?? throw new ArgumentNullException(nameof(send));
      _hostPlatform = hostPlatform ?? throw new ArgumentNullException(nameof(hostPlatform));
      _hostTextInput = hostTextInput ?? throw new ArgumentNullException(nameof(hostTextInput));
   }

   private readonly Action<Wire> _send;
   private readonly Func<string> _hostPlatform;
   private readonly Func<bool> _hostTextInput;
   private readonly ModifierLedger _ledger = new();

   /// <summary>
   /// Non-modifier keys sent down and not yet up. KeyUp sends a key-up only for codes found here,
   /// and ReleaseAll sends one key-up for each.
   /// </summary>
   private readonly HashSet<string> _heldKeys = new();

   // Physically-held modifier keys, on both sides.
   private readonly HashSet<string> _physicalModifiers = new();

   /// <summary>
   /// Set by LevelShift and read only by the Mac sync, where it feeds the choice of whether Control
   /// stays Control.
   /// </summary>
   private bool _levelShift;
   /// <summary>
   /// Keeps UpdateNoticeNeeded to at most one raise until ResetForNewSession clears it.
   /// </summary>
   private bool _noticeShown;

   public event Action? UpdateNoticeNeeded;

   public ScryModifiers HeldFlags => _ledger.Flags;

   /// <summary>
   /// Ledger and physical flags are combined, so a modifier held locally but not yet forwarded
   /// still counts against the mask 14.
   /// </summary>
   public bool NonShiftModifierHeld
      => (((int)_ledger.Flags | (int)PhysicalFlags) & 14) != 0;

   /// <summary>
   /// With ShiftLeft and ShiftRight both held this still yields only the Shift flag.
   /// </summary>
   private ScryModifiers PhysicalFlags
   {
      get
      {
         var flags = ScryModifiers.None;
         foreach (var code in _physicalModifiers)
            flags |= FlagOf(KeyTable.FamilyOf(code));
         return flags;
      }
   }

   private static ScryModifiers FlagOf(KeyTable.Family family)
      => family switch
      {
         KeyTable.Family.Shift => ScryModifiers.Shift,
         KeyTable.Family.Control => ScryModifiers.Control,
         KeyTable.Family.Alt => ScryModifiers.Alt,
         KeyTable.Family.Meta => ScryModifiers.Meta,
         _ => ScryModifiers.None,
      };

   // Escape alone stays a key for vim. The escape becomes the chord only with
   // the full cycle held.
   public bool IsEscapeChord(string? code, ScryModifiers stateFlags)
      => code == "Escape" && (((int)stateFlags | (int)PhysicalFlags) & 0x7) is 0x7;

   public KeyResult KeyDown(string? code, ScryModifiers stateFlags)
   {
      // The chord is checked before the table lookup. On a match the peer is told to release
      // everything, and the Escape itself is never sent.
      if (IsEscapeChord(code, stateFlags))
      {
         ReleaseAll(null);
         return KeyResult.EscapeChord;
      }

      if (code is null || !KeyTable.Has(code))
         return KeyResult.Unmapped;

      var mac = KeyTable.UsesMacModifierLayout(_hostPlatform());
      var family = KeyTable.FamilyOf(code);
      if (family != KeyTable.Family.None)
      {
         // Recorded before either path, so PhysicalFlags already includes this key when the ledger
         // or the Mac sync reads it.
         _physicalModifiers.Add(code);
         if (mac)
         {
            SyncMacModifiers(code, stateFlags);
            return KeyResult.Sent;
         }

         // This key's family is left out of the held picture, from both the snapshot and the
         // physical set, so the ledger sees only what else is held.
         var ledgerChange = _ledger.Apply(
            code,
            true,
            (stateFlags | PhysicalFlags) & ~FlagOf(family));
         SendChange(ledgerChange);
         return KeyResult.Sent;
      }

      if (mac)
      {
         SyncMacModifiers(code, stateFlags);
      }
      else
      {
         // The ledger is brought into line with the current modifiers before a plain key goes out,
         // so SendKey's mask matches them.
         SendChange(_ledger.Reconcile(stateFlags | PhysicalFlags));
      }

      SendKey(code, true);
      // Recorded even when the host has no wire code for the key, in which case nothing was
      // actually sent.
      _heldKeys.Add(code);
      return KeyResult.Sent;
   }

   public KeyResult KeyUp(string? code, ScryModifiers stateFlags)
   {
      if (code is null || !KeyTable.Has(code))
         return KeyResult.Unmapped;

      var family = KeyTable.FamilyOf(code);
      if (family != KeyTable.Family.None)
      {
         // Removed first, so PhysicalFlags drops this side while the other side of the same
         // family, if held, keeps its flag.
         _physicalModifiers.Remove(code);
         if (KeyTable.UsesMacModifierLayout(_hostPlatform()))
         {
            SyncMacModifiers(code, stateFlags);
            return KeyResult.Sent;
         }

         // The event's snapshot still counts the side being let go, which would
         // hand the ledger the very flag it is decided to release.
         var held = (stateFlags & ~FlagOf(family)) | PhysicalFlags;
         // Releasing the key and then reconciling gives two changes, merged so that every release
         // goes out before any press.
         var taken = _ledger.Apply(code, false, held);
         var brought = _ledger.Reconcile(held);
         SendChange(new ModifierLedger.Change(
            taken.Release.Concat(brought.Release).ToList(),
            taken.Press.Concat(brought.Press).ToList()));
         return KeyResult.Sent;
      }

      // A key-up for a key that was never forwarded down is swallowed, yet still reported as Sent.
      if (_heldKeys.Remove(code))
         SendKey(code, false);
      return KeyResult.Sent;
   }

   // Everything the peer might still hold: keys, then modifiers. The Action is
   // the shell releasing its mouse buttons, which own no key.
   public void ReleaseAll(Action? releaseButtons)
   {
      var host = _hostPlatform();
      foreach (var code in _heldKeys.ToList())
      {
         if (KeyTable.WireCode(code, host) is { } wire)
            _send(new Wire("key-up", wire));
      }

      _heldKeys.Clear();

      // Modifiers are released after the ordinary keys, and these key-ups, like those above, carry
      // no modifier mask.
      foreach (var code in _ledger.ReleaseAll())
      {
         if (KeyTable.WireCode(code, host) is { } wire)
            _send(new Wire("key-up", wire));
      }

      _physicalModifiers.Clear();
      _levelShift = false;
      releaseButtons?.Invoke();

      // The reset goes last, after every key-up and the button release.
      _send(new Wire("reset-input-state"));
   }

   public void ResetForNewSession()
   {
      ForgetHeld();
      _noticeShown = false;
   }

   // A peer that is not there to release anything.
   public void ForgetHeld()
   {
      _heldKeys.Clear();
      // The ledger's codes are discarded without sending anything.
      _ledger.ReleaseAll();
      _physicalModifiers.Clear();
      _levelShift = false;
   }

   public void LevelShift(bool down, ScryModifiers stateFlags)
   {
      // A repeat of the current state does nothing.
      if (_levelShift == down)
         return;

      _levelShift = down;

      if (KeyTable.UsesMacModifierLayout(_hostPlatform()))
         SyncMacModifiers(null, stateFlags);
   }

   public void SendItem(SendKeysCatalog.Item item)
   {
      var host = _hostPlatform();
      Action<IReadOnlyList<string>> releaseAll = keys =>
      {
         foreach (var code in keys)
         {
            if (KeyTable.WireCode(code, host) is { } wire)
               _send(new Wire("key-up", wire));
         }
      };

      // Every ledger modifier is released at the peer first, so the planned steps carry only their
      // own masks. The physical set is left as it is.
      releaseAll(_ledger.ReleaseAll());
      foreach (var step in SendKeysCatalog.Plan(item, host, 0))
         _send(new Wire(step.Type, step.KeyCode, step.Modifiers));
   }

   // Returns the number of dropped characters; the notice is raised once per
   // session when text was dropped with nothing else to explain it.
   public int CommitText(string text)
   {
      var result = TextInputRouter.Route(
         text,
         _hostTextInput(),
         NonShiftModifierHeld);

      foreach (var action in result.Actions)
         switch (action)
         {
            case TextInputRouter.SendText send:
               _send(new Wire("text-input", 0, 0, send.Text));
               break;
            case TextInputRouter.TapKey tap:
               TapKey(tap.Code, tap.Shift);
               break;
         }

      // Raised only when nothing else explains the drop: the host supports text input and no
      // non-shift modifier is held.
      if (result.Dropped > 0 && !_hostTextInput() && !NonShiftModifierHeld && !_noticeShown)
      {
         _noticeShown = true;
         UpdateNoticeNeeded?.Invoke();
      }

      return result.Dropped;
   }

   // Types a character as a tap of its key, holding Shift around the tap when
   // the ledger does not already hold it.
   private void TapKey(string code, bool shift)
   {
      // Shift is staged only when the tap needs it and the ledger lacks it. Otherwise the key goes
      // out under the existing mask.
      var stageShift = shift && (_ledger.Flags & ScryModifiers.Shift) is 0;
      var host = _hostPlatform();
      var shiftBit = KeyTable.Bit(KeyTable.Family.Shift);
      if (stageShift)
      {
         if (KeyTable.WireCode("ShiftLeft", host) is { } staged)
            _send(new Wire("key-down", staged, _ledger.Mask | shiftBit));
      }

      if (KeyTable.WireCode(code, host) is { } keyCode)
      {
         // The tap carries the staged Shift bit. The staged Shift's own key-up uses the plain
         // ledger mask, since the ledger itself never recorded it.
         var mask = _ledger.Mask | (stageShift ? shiftBit : 0);
         _send(new Wire("key-down", keyCode, mask));
         _send(new Wire("key-up", keyCode, mask));
      }

      if (stageShift)
      {
         if (KeyTable.WireCode("ShiftLeft", host) is { } staged)
            _send(new Wire("key-up", staged, _ledger.Mask));
      }
   }

   // A Mac host's whole modifier picture, rebuilt from what is physically held.
   private void SyncMacModifiers(string? key, ScryModifiers stateFlags)
   {
      var host = _hostPlatform();
      var keyFlag = key is null ? ScryModifiers.None : FlagOf(KeyTable.FamilyOf(key));
      // The key's own flag is taken from the snapshot and restored only if PhysicalFlags still has
      // it. Releasing ControlLeft while ControlRight is held keeps Control.
      var held = (stateFlags & ~keyFlag) | PhysicalFlags;
      var control = KeyTable.CtrlStaysControl(held, _levelShift, key);

      var wanted = new List<string>();
      // Visiting in ModifierOrder keeps the wanted list in a fixed order. Two physical keys that
      // map to the same host key add it only once.
      foreach (var physical in ModifierOrder.Where(_physicalModifiers.Contains))
      {
         var hostKey = KeyTable.HostKey(physical, host, control);
         if (!wanted.Contains(hostKey))
            wanted.Add(hostKey);
      }

      var flags = KeyTable.HostFlags(held, host, control);
      // Any flag the host picture needs that no wanted key supplies is filled by that family's
      // left key.
      foreach (var (flag, left) in LeftKeys)
         if ((flags & flag) != 0
            && !wanted.Any(k => FlagOf(KeyTable.FamilyOf(k)) == flag))
            wanted.Add(left);

      SendChange(_ledger.SyncTo(wanted));
   }

   // Releases first, so a peer that translates a shortcut sees the ones going
   // before the ones coming. Every message carries the held mask at that step.
   private void SendChange(ModifierLedger.Change change)
   {
      if (change.IsEmpty)
         return;

      var host = _hostPlatform();
      // The ledger already reflects the change, so presses are removed and releases restored. For
      // ledger {ShiftLeft, ControlLeft} with Release [AltLeft] and Press [ControlLeft], this gives
      // {ShiftLeft, AltLeft}. AltLeft's key-up then carries Shift, and ControlLeft's key-down
      // carries Shift and Control.
      var held = new HashSet<string>(_ledger.Held);
      foreach (var code in change.Press)
         held.Remove(code);
      foreach (var code in change.Release)
         held.Add(code);

      foreach (var code in change.Release)
      {
         held.Remove(code);
         if (KeyTable.WireCode(code, host) is { } release)
            _send(new Wire("key-up", release, MaskOf(held)));
      }

      foreach (var code in change.Press)
      {
         held.Add(code);
         if (KeyTable.WireCode(code, host) is { } press)
            _send(new Wire("key-down", press, MaskOf(held)));
      }
   }

   /// <summary>
   /// Codes are collapsed to family flags first, so both sides of a family produce the same bit.
   /// </summary>
   private static int MaskOf(IEnumerable<string> held)
   {
      var flags = ScryModifiers.None;
      foreach (var code in held)
         flags |= FlagOf(KeyTable.FamilyOf(code));
      return ModifierLedger.MaskOf(flags);
   }

   private void SendKey(string code, bool down)
   {
      if (KeyTable.WireCode(code, _hostPlatform()) is { } keyCode)
         _send(new Wire(
            down ? "key-down" : "key-up",
            keyCode,
            _ledger.Mask));
   }

   private static readonly string[] ModifierOrder =
      ["ShiftLeft", "ShiftRight", "ControlLeft", "ControlRight", "AltLeft", "AltRight", "MetaLeft", "MetaRight"];

   private static readonly (ScryModifiers Flag, string Left)[] LeftKeys =
      [(ScryModifiers.Shift, "ShiftLeft"), (ScryModifiers.Control, "ControlLeft"), (ScryModifiers.Alt, "AltLeft"), (ScryModifiers.Meta, "MetaLeft")];

   /// <summary>
   /// One outbound message. Key code and modifiers default to zero, as in reset-input-state and
   /// text-input.
   /// </summary>
   public readonly record struct Wire(
      string Type,
      int KeyCode = 0,
      int Modifiers = 0,
      string? Text = null);

   /// <summary>
   /// Unmapped means a null or unknown code with nothing sent, and EscapeChord means a release-all
   /// was sent instead of the key.
   /// </summary>
   public enum KeyResult
   {
      Unmapped,
      Sent,
      EscapeChord,
   }
}
