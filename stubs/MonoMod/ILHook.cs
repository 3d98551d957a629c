// Replacement for MonoMod's ILHook, ILContext, ILCursor and ILLabel, built on a Harmony transpiler:
// the manipulator edits the method's instructions when Harmony rebuilds it, under the hook's own
// Harmony id, and Dispose removes it again. Mono.Cecil opcodes are turned into System.Reflection.Emit
// ones by value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        internal ILContext(List<CodeInstruction> instructions, ILGenerator generator) { Body = new ILBody(instructions); Generator = generator; }
        public ILBody Body { get; }
        internal ILGenerator Generator { get; }
    }

    public class ILBody
    {
        internal ILBody(List<CodeInstruction> instructions) { Instructions = instructions; }
        public List<CodeInstruction> Instructions { get; }
    }

    public class ILLabel { internal Label Label; }

    /// <summary>Stands before an instruction; Emit inserts there and moves past what it inserted.</summary>
    public class ILCursor
    {
        static readonly Dictionary<short, OpCode> opcodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).GroupBy(o => o.Value).ToDictionary(g => g.Key, g => g.First());
        readonly ILContext context;
        int index;
        public ILCursor(ILContext context) { this.context = context; }
        List<CodeInstruction> Instructions { get { return context.Body.Instructions; } }
        void Insert(CodeInstruction instruction) { Instructions.Insert(index++, instruction); }
        static OpCode Convert(Mono.Cecil.Cil.OpCode opcode) { return opcodes[opcode.Value]; }
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode) { Insert(new CodeInstruction(Convert(opcode))); return this; }
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, FieldInfo field) { Insert(new CodeInstruction(Convert(opcode), field)); return this; }
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, ILLabel label) { Insert(new CodeInstruction(Convert(opcode), label.Label)); return this; }
        public ILLabel DefineLabel() { return new ILLabel { Label = context.Generator.DefineLabel() }; }
        /// <summary>Puts the label on the instruction after the cursor.</summary>
        public void MarkLabel(ILLabel label) { Instructions[index].labels.Add(label.Label); }
        /// <summary>Emits a call to the delegate's method, which must be static.</summary>
        public void EmitDelegate<T>(T callback) where T : Delegate
        {
            if (!callback.Method.IsStatic) throw new NotSupportedException("Only static methods can be emitted as calls");
            Insert(new CodeInstruction(OpCodes.Call, callback.Method));
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        static int count;
        static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new Dictionary<MethodBase, ILContext.Manipulator>();
        readonly MethodBase method;
        Harmony harmony;
        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            this.method = method;
            harmony = new Harmony("MonoMod.ILHook." + ++count);
            manipulators[method] = manipulator;
            try { harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpile))); }
            catch { manipulators.Remove(method); throw; }
        }
        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            var context = new ILContext(instructions.ToList(), generator);
            manipulators[original](context);
            return context.Body.Instructions;
        }
        public void Dispose()
        {
            if (harmony == null) return;
            harmony.UnpatchAll(harmony.Id); harmony = null; manipulators.Remove(method);
        }
    }
}
