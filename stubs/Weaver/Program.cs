// Stand-in for the Unity engine's Netcode code generation, which rewrites every [ServerRpc] and [ClientRpc]
// method of a NetworkBehaviour so that a call is sent to the peers that run it. Run after the game's
// assembly is compiled: each such method starts by handing its name and arguments to
// NetworkBehaviour.__RpcStandIn, and returns at once when that call was sent instead of run here.
// Usage: mono Weaver.exe ASSEMBLY [REFERENCE_DIR ...]
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Weaver
{
    internal static class Program
    {
        const string Behaviour = "Unity.Netcode.NetworkBehaviour";
        const string Hook = "__RpcStandIn";

        static int Main(string[] args)
        {
            string path = args[0];
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            foreach (string dir in args.Skip(1)) resolver.AddSearchDirectory(dir);
            bool symbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
            int woven = 0;
            using (var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver }))
            {
                var module = assembly.MainModule;
                foreach (var type in module.GetTypes().Where(IsBehaviour))
                    foreach (var method in type.Methods.Where(IsRpc))
                        if (Weave(module, method)) woven++;
                if (woven > 0) assembly.Write(new WriterParameters { WriteSymbols = symbols });
            }
            Console.WriteLine($"Weaver: {woven} RPC method(s) woven in {Path.GetFileName(path)}");
            return 0;
        }

        static bool IsBehaviour(TypeDefinition type)
        {
            for (var t = type.BaseType; t != null; t = t.Resolve()?.BaseType)
                if (t.FullName == Behaviour) return true;
            return false;
        }

        static bool IsRpc(MethodDefinition m) => m.HasBody && !m.IsStatic && m.ReturnType.FullName == "System.Void"
            && m.CustomAttributes.Any(a => a.AttributeType.FullName == "Unity.Netcode.ServerRpcAttribute" || a.AttributeType.FullName == "Unity.Netcode.ClientRpcAttribute");

        // if (this.__RpcStandIn("Name", new object[] { a, b })) return;  — once per method.
        static bool Weave(ModuleDefinition module, MethodDefinition method)
        {
            var body = method.Body;
            if (body.Instructions.Any(i => i.OpCode == OpCodes.Call && (i.Operand as MethodReference)?.Name == Hook)) return false;
            var behaviour = module.AssemblyResolver.Resolve(AssemblyNameReference.Parse("UnityEngine")).MainModule.GetType(Behaviour);
            var hook = module.ImportReference(behaviour.Methods.Single(m => m.Name == Hook));
            var il = body.GetILProcessor();
            var first = body.Instructions[0];
            var code = new System.Collections.Generic.List<Instruction>
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Ldstr, method.Name),
                il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
                il.Create(OpCodes.Newarr, module.TypeSystem.Object),
            };
            foreach (var p in method.Parameters)
            {
                code.Add(il.Create(OpCodes.Dup));
                code.Add(il.Create(OpCodes.Ldc_I4, p.Index));
                code.Add(il.Create(OpCodes.Ldarg, p));
                if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) code.Add(il.Create(OpCodes.Box, p.ParameterType));
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }
            code.Add(il.Create(OpCodes.Call, hook));
            code.Add(il.Create(OpCodes.Brfalse, first));
            code.Add(il.Create(OpCodes.Ret));
            foreach (var instruction in code) il.InsertBefore(first, instruction);
            return true;
        }
    }
}
