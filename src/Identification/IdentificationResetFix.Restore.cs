using System;
using ILRuntime.Runtime.Intepreter.OpCodes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BelbeMex.Identification
{
    internal sealed partial class IdentificationResetFix
    {
        /// <summary>
        /// The instruction of _body whose operand was corrected; -1 while no correction is held.
        /// </summary>
        private int _index = -1;

        /// <summary>
        /// Puts the corrected operand back to its original value, as long as the instruction still
        /// holds the correction and the script domain it was made in is still the game's, then
        /// forgets the method.
        /// </summary>
        private void Restore()
        {
            if (_body is not null && _index >= 0 && _index < _body.Length && _body[_index].TokenLong == _corrected &&
                MainEnter.Instance?.appdomain?.Pointer == _domain)
            {
                OpCode code = _body[_index];
                code.TokenLong = _original;
                _body[_index] = code;
                if (_diagnostics) _log($"IDENTIFY_RESET_FIX_RESTORED index={_index} token={_original}");
            }
            _method = null;
            _body = null;
            _index = -1;
            _domain = IntPtr.Zero;
            _original = _corrected = 0;
        }
    }
}
