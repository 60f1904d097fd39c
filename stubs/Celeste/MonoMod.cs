// Stand-in for MonoMod.Cil: a cursor over a method body read with Mono.Cecil, and the compiling of
// the rewritten body into a DynamicMethod with System.Reflection.Emit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public class ILLabel
    {
        public readonly Instruction Target;

        public ILLabel(Instruction target)
        {
            Target = target;
        }
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly MethodDefinition Method;

        /// <summary>
        /// The delegates that emitted code calls, by index.
        /// </summary>
        internal static readonly List<Delegate> Delegates = new List<Delegate>();

        private static readonly Dictionary<string, Emit.OpCode> opCodes = typeof(Emit.OpCodes).GetFields()
            .Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(op => op.Name);

        public ILContext(MethodDefinition method)
        {
            Method = method;
        }

        public IList<Instruction> Instrs => Method.Body.Instructions;

        /// <summary>
        /// Compiles the body into a static method taking the original's instance first, then its
        /// parameters. Short branches become long ones, since emitted code may move targets away.
        /// </summary>
        internal Emit.DynamicMethod Generate(MethodInfo original)
        {
            Type owner = original.DeclaringType;
            Emit.DynamicMethod method = new Emit.DynamicMethod(original.Name, original.ReturnType,
                original.GetParameters().Select(p => p.ParameterType).Prepend(owner).ToArray(), owner, true);
            Emit.ILGenerator il = method.GetILGenerator();
            Dictionary<Instruction, Emit.Label> labels = Instrs.ToDictionary(i => i, i => il.DefineLabel());
            foreach (Instruction instr in Instrs)
            {
                il.MarkLabel(labels[instr]);
                string name = instr.OpCode.Name;
                Emit.OpCode op = opCodes[instr.OpCode.OperandType == OperandType.ShortInlineBrTarget ? name.Substring(0, name.Length - 2) : name];
                switch (instr.Operand)
                {
                    case null: il.Emit(op); break;
                    case Instruction target: il.Emit(op, labels[target]); break;
                    case FieldReference field: il.Emit(op, FindType(field.DeclaringType).GetField(field.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)); break;
                    case FieldInfo field: il.Emit(op, field); break;
                    case MethodInfo callee: il.Emit(op, callee); break;
                    case float value: il.Emit(op, value); break;
                    case Delegate d: EmitCall(il, d); break;
                    // Only these operand kinds compile in this stub, and any other throws. MonoMod
                    // handles every operand a method body can hold.
                    default: throw new NotSupportedException($"{instr.OpCode} {instr.Operand}");
                }
            }
            return method;
        }

        private static Type FindType(TypeReference type) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(type.FullName)).First(t => t != null);

        /// <summary>
        /// Moves the delegate's arguments off the stack, loads the delegate, puts them back and
        /// invokes it, which leaves its result.
        /// </summary>
        private static void EmitCall(Emit.ILGenerator il, Delegate d)
        {
            MethodInfo invoke = d.GetType().GetMethod("Invoke");
            Emit.LocalBuilder[] args = invoke.GetParameters().Select(p => il.DeclareLocal(p.ParameterType)).ToArray();
            foreach (Emit.LocalBuilder arg in args.Reverse())
                il.Emit(Emit.OpCodes.Stloc, arg);
            il.Emit(Emit.OpCodes.Ldsfld, typeof(ILContext).GetField(nameof(Delegates), BindingFlags.NonPublic | BindingFlags.Static));
            il.Emit(Emit.OpCodes.Ldc_I4, Delegates.IndexOf(d));
            il.Emit(Emit.OpCodes.Callvirt, typeof(List<Delegate>).GetMethod("get_Item"));
            il.Emit(Emit.OpCodes.Castclass, d.GetType());
            foreach (Emit.LocalBuilder arg in args)
                il.Emit(Emit.OpCodes.Ldloc, arg);
            il.Emit(Emit.OpCodes.Callvirt, invoke);
        }
    }

    public class ILCursor
    {
        private readonly ILContext context;

        /// <summary>
        /// The cursor stands before the instruction at Index.
        /// </summary>
        public int Index;

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        public Instruction Next => context.Instrs[Index];

        /// <summary>
        /// This stub takes one predicate and matches a single instruction. MonoMod's TryGotoNext
        /// takes a MoveType and a params array of predicates that must match consecutive
        /// instructions.
        /// </summary>
        public bool TryGotoNext(Func<Instruction, bool> predicate) => TryGoto(predicate, 1);

        public bool TryGotoPrev(Func<Instruction, bool> predicate) => TryGoto(predicate, -1);

        private bool TryGoto(Func<Instruction, bool> predicate, int step)
        {
            for (int i = Index + step; i >= 0 && i < context.Instrs.Count; i += step)
            {
                if (predicate(context.Instrs[i]))
                {
                    Index = i;
                    return true;
                }
            }
            return false;
        }

        public ILLabel MarkLabel() => new ILLabel(Next);

        public ILCursor Emit(OpCode opCode) => Insert(opCode, null);

        public ILCursor Emit(OpCode opCode, FieldInfo field) => Insert(opCode, field);

        public ILCursor Emit(OpCode opCode, MethodInfo method) => Insert(opCode, method);

        public ILCursor Emit(OpCode opCode, float value) => Insert(opCode, value);

        public ILCursor Emit(OpCode opCode, ILLabel label) => Insert(opCode, label.Target);

        public ILCursor EmitDelegate<T>(T d) where T : Delegate
        {
            if (!ILContext.Delegates.Contains(d))
                ILContext.Delegates.Add(d);
            return Insert(OpCodes.Call, d);
        }

        /// <summary>
        /// Inserts before Next, so that labels and branches to Next still reach it.
        /// </summary>
        private ILCursor Insert(OpCode opCode, object operand)
        {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opCode;
            instr.Operand = operand;
            context.Instrs.Insert(Index++, instr);
            return this;
        }
    }
}
