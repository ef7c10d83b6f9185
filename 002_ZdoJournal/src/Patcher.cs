/*
 * Rewrites assembly_valheim.dll before it loads, as a BepInEx preloader patch driven through
 * Mono.Cecil. The patch adds a public int field rp_row to ZDO, sets NoInlining on six ZDO and
 * ZDOMan sector and revision methods, and inserts rp_row = -1 at the start of ZDO.Reset and every
 * ZDO instance constructor. Find collects all targets into a Plan and records anything absent or
 * mismatched before Run edits anything, so any gap leaves the module unchanged. Each step first
 * checks whether its change already exists, so a second run only reports what is already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace DorlaVan.Preloader;

public static class Patcher
{
	/// <summary>
	/// Name of the int field placed on ZDO; Find, Run and StoresRow spell the same name as a
	/// literal.
	/// </summary>
	public const string RowField = "rp_row";

	/// <summary>
	/// BepInEx passes each assembly named here to Patch before the game loads it.
	/// </summary>
	public static IEnumerable<string> TargetDLLs => new string[1] { "assembly_valheim.dll" };

	private static ManualLogSource s_log;

	/// <summary>
	/// Created on first use and reused afterwards.
	/// </summary>
	private static ManualLogSource Log => s_log ?? (s_log = Logger.CreateLogSource("DorlaVan.Preloader"));

	public static void Patch(AssemblyDefinition assembly)
	{
		// Exceptions are logged, not rethrown, so the game still loads with whatever edits were
		// made before the throw.
		try
		{
			Run(assembly.MainModule);
		}
		catch (Exception ex)
		{
			Log.LogError("assembly_valheim: patching for the ZDO journal failed part way; the engine's self-check decides what it can use. " + ex);
		}
	}

	private static void Run(ModuleDefinition module)
	{
		List<string> missing = new List<string>();
		// Every lookup finishes before the first edit, so a single missing target returns below
		// with the module untouched.
		Plan plan = Find(module, missing);
		if (missing.Count > 0)
		{
			Log.LogError("assembly_valheim left UNTOUCHED: the ZDO journal's patch targets are not as expected (game update?): " + string.Join("; ", missing) + ". The engine's journal runs on Harmony only, with rows in a dictionary; check its self-check line in the log.");
			return;
		}
		List<string> done = new List<string>();
		List<string> already = new List<string>();
		if (plan.Row == null)
		{
			// The field starts at 0 on each new object until one of the inserted stores writes -1.
			plan.Row = new FieldDefinition("rp_row", FieldAttributes.Public, module.TypeSystem.Int32);
			plan.Zdo.Fields.Add(plan.Row);
			done.Add("added field ZDO.rp_row");
		}
		else
		{
			already.Add("field ZDO.rp_row");
		}
		List<string> inlined = new List<string>();
		List<string> held = new List<string>();
		foreach (MethodDefinition noInline in plan.NoInline)
		{
			// A method already flagged this way is left alone and reported under already, so a
			// rerun changes nothing.
			if (noInline.NoInlining && !noInline.AggressiveInlining)
			{
				held.Add(Name(noInline));
				continue;
			}
			// AggressiveInlining is cleared too, so the method is left with NoInlining as its only
			// inlining flag.
			noInline.NoInlining = true;
			noInline.AggressiveInlining = false;
			inlined.Add(Name(noInline));
		}
		if (inlined.Count > 0)
		{
			done.Add("NoInlining on " + string.Join(", ", inlined));
		}
		if (held.Count > 0)
		{
			already.Add("NoInlining on " + string.Join(", ", held));
		}
		List<string> reset = new List<string>();
		List<string> keep = new List<string>();
		foreach (MethodDefinition resetsRow in plan.ResetsRow)
		{
			// Any store to ZDO.rp_row anywhere in the body counts as already patched, which keeps
			// reruns from inserting a second reset.
			if (StoresRow(resetsRow))
			{
				keep.Add(Name(resetsRow));
				continue;
			}
			ILProcessor il = resetsRow.Body.GetILProcessor();
			Instruction first = resetsRow.Body.Instructions[0];
			// Pushes this and -1, then stores into rp_row. In constructors this runs before the
			// base constructor call.
			il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
			il.InsertBefore(first, il.Create(OpCodes.Ldc_I4_M1));
			il.InsertBefore(first, il.Create(OpCodes.Stfld, plan.Row));
			reset.Add(Name(resetsRow));
		}
		if (reset.Count > 0)
		{
			done.Add("rp_row = -1 at the start of " + string.Join(", ", reset));
		}
		if (keep.Count > 0)
		{
			already.Add("rp_row = -1 in " + string.Join(", ", keep));
		}
		// An empty done list means every step found its change already present.
		if (done.Count == 0)
		{
			Log.LogInfo("assembly_valheim already patched for the ZDO journal, nothing changed (" + string.Join("; ", already) + ")");
		}
		else
		{
			Log.LogInfo("assembly_valheim patched for the ZDO journal: " + string.Join("; ", done) + ((already.Count > 0) ? (" (already there: " + string.Join("; ", already) + ")") : ""));
		}
	}

	private static Plan Find(ModuleDefinition module, List<string> missing)
	{
		Plan plan = new Plan();
		TypeDefinition zdo = module.GetType("ZDO");
		TypeDefinition zdoMan = module.GetType("ZDOMan");
		TypeDefinition zoneSystem = module.GetType("ZoneSystem");
		// SectorIndex is looked up as a nested type of ZoneSystem and must be a struct.
		TypeDefinition sectorIndex = zoneSystem?.NestedTypes.FirstOrDefault((TypeDefinition t) => t.Name == "SectorIndex");
		if (zdo == null)
		{
			missing.Add("type ZDO");
		}
		if (zdoMan == null)
		{
			missing.Add("type ZDOMan");
		}
		if (sectorIndex == null || !sectorIndex.IsValueType)
		{
			missing.Add("struct ZoneSystem.SectorIndex");
		}
		// Returning early here keeps the later lookups from dereferencing a null zdo or zdoMan.
		if (missing.Count > 0)
		{
			return plan;
		}
		plan.Zdo = zdo;
		// Cecil writes nested names with a slash, so this yields ZoneSystem/SectorIndex, the form
		// parameter type names are compared against.
		string sectorIndexName = sectorIndex.FullName;
		Locate(zdo, "IncreaseDataRevision", new string[0], plan, missing);
		Locate(zdo, "IncreaseOwnerRevision", new string[0], plan, missing);
		Locate(zdo, "SetSector", new string[1] { sectorIndexName }, plan, missing);
		Locate(zdoMan, "AddToSector", new string[2] { "ZDO", sectorIndexName }, plan, missing);
		Locate(zdoMan, "InitialAddToSector", new string[2] { "ZDO", sectorIndexName }, plan, missing);
		Locate(zdoMan, "RemoveFromSector", new string[2] { "ZDO", sectorIndexName }, plan, missing);
		MethodDefinition reset = Method(zdo, "Reset", new string[0], missing);
		if (reset != null)
		{
			plan.ResetsRow.Add(reset);
		}
		// Every instance constructor gets the reset, so no construction path can skip it.
		List<MethodDefinition> constructors = zdo.Methods.Where((MethodDefinition m) => m.IsConstructor && !m.IsStatic).ToList();
		if (constructors.Count == 0)
		{
			missing.Add("a ZDO instance constructor");
		}
		foreach (MethodDefinition constructor in constructors)
		{
			if (!constructor.HasBody || constructor.Body.Instructions.Count == 0)
			{
				missing.Add("a body for " + Name(constructor));
			}
			else
			{
				plan.ResetsRow.Add(constructor);
			}
		}
		FieldDefinition existing = zdo.Fields.FirstOrDefault((FieldDefinition f) => f.Name == "rp_row");
		// A field with this name but the wrong shape is a failure. A public instance int is
		// reused, and Run then skips adding one.
		if (existing != null && (existing.IsStatic || !existing.IsPublic || existing.FieldType.MetadataType != MetadataType.Int32))
		{
			missing.Add("ZDO.rp_row exists but is not a public instance int (" + existing.FieldType.FullName + ")");
		}
		plan.Row = existing;
		return plan;
	}

	private static MethodDefinition Method(TypeDefinition type, string name, string[] parameters, List<string> missing)
	{
		string label = type.Name + "." + name + "(" + string.Join(", ", parameters) + ")";
		// A candidate must be an instance method with a body, return void, and have parameter type
		// full names equal to the given list in order. For example, SetSector matches only with
		// the single parameter ZoneSystem/SectorIndex.
		List<MethodDefinition> found = (from m in type.Methods
			where m.Name == name && !m.IsStatic && m.HasBody && m.ReturnType.MetadataType == MetadataType.Void && m.Parameters.Count == parameters.Length && m.Parameters.Select((ParameterDefinition p) => p.ParameterType.FullName).SequenceEqual(parameters)
			select m).ToList();
		if (found.Count == 1)
		{
			return found[0];
		}
		// Zero matches are reported as not found and two or more as ambiguous; either one blocks
		// the patch.
		missing.Add((found.Count == 0) ? (label + " not found") : (label + " ambiguous"));
		return null;
	}

	private static bool StoresRow(MethodDefinition m)
	{
		return m.Body.Instructions.Any(delegate(Instruction i)
		{
			if (i.OpCode.Code == Code.Stfld && i.Operand is FieldReference fieldReference && fieldReference.Name == "rp_row")
			{
				// The declaring type must also be ZDO, so a same-named field on another type is
				// not counted.
				return fieldReference.DeclaringType.FullName == "ZDO";
			}
			return false;
		});
	}

	private static string Name(MethodDefinition m)
	{
		return m.DeclaringType.Name + "." + m.Name;
	}

	private static void Locate(TypeDefinition type, string name, string[] parameters, Plan plan, List<string> missing)
	{
		MethodDefinition method = Method(type, name, parameters, missing);
		if (method != null)
		{
			plan.NoInline.Add(method);
		}
	}

	private sealed class Plan
	{
		public TypeDefinition Zdo;

		public FieldDefinition Row;

		public readonly List<MethodDefinition> NoInline = new List<MethodDefinition>();

		/// <summary>
		/// Reset and each instance constructor, all of which must start with rp_row = -1.
		/// </summary>
		public readonly List<MethodDefinition> ResetsRow = new List<MethodDefinition>();
	}
}
