/*
 * Holds what is needed to correct one interpreted method: the checked view model, the domain, the
 * method, its opcode body, and the original and corrected token values.
 */
using System;
using ILRuntime.CLR.Method;
using ILRuntime.Mono.Cecil;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Intepreter.OpCodes;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BelbeMex.Speech;

namespace BelbeMex.Identification
{
    internal sealed partial class IdentificationResetFix
    {
        private readonly Action<string> _log;
        private readonly TolkSpeech _speech;
        private readonly bool _diagnostics;
        private IntPtr _checkedModel, _domain;
        private ILMethod _method;
        private Il2CppStructArray<OpCode> _body;
        private long _original, _corrected;

        internal IdentificationResetFix(TolkSpeech speech, Action<string> log, bool diagnostics)
        { _speech = speech; _log = log; _diagnostics = diagnostics; }

        /// <summary>
        /// Matches a field operand by name and field type full name, and by declaring type only
        /// when owner is given.
        /// </summary>
        private static bool IsField(Il2CppSystem.Object operand, string name, string type, string owner = null)
        {
            var field = operand.TryCast<FieldReference>();
            return field != null && field.Name == name && field.FieldType.FullName == type && (owner == null || field.DeclaringType.FullName == owner);
        }

        /// <summary>
        /// Calls Restore first, then forgets the checked model.
        /// </summary>
        internal void Reset() { Restore(); _checkedModel = IntPtr.Zero; }
    }
}
