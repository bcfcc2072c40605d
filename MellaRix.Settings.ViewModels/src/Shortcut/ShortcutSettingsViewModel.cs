/*
 * Declares the kinds of conflict a shortcut can have and the eight left- and right-hand modifier
 * keys.
 */
using System.Windows.Threading;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Shortcut
{
    public enum ShortcutConflictKind
    {
        None, SystemReserved, ImeSwitch, Internal, SystemOccupied, OtherAppOccupied
    }

    public enum ShortcutModifier
    {
        LCtrl, RCtrl, LAlt, RAlt, LShift, RShift, LWin, RWin
    }
}
