/*
 * Models a call instruction in the abstract state. Targets come from IndirectCallTargets for
 * Call_rm64 and from LocalCallTarget otherwise, and each target is resolved to a function and a
 * calling convention. AnalyzeCall then supplies the return values for each target. Distinct
 * outcomes are gathered in a set, and one state is yielded per outcome, with call-clobbered
 * registers rewritten, stack memory near the pointer erased and numbers in slots above it cleared.
 */
using Iced.Intel;

namespace Garlavik;

internal sealed partial class Assembler
{
	private IEnumerable<State> TransferCall(State state, Decoded step, CallingConvention fallback, CallAnalysis calls, int[] widths, bool specialized)
	{
		var site = new CallSite();
		site.step = step;
		site.fallback = fallback;
		bool indirect = site.step.Instruction.Code == Code.Call_rm64;
		site.indexRegister = site.step.Instruction.MemoryIndex;
		// Index tracking applies only to indirect calls whose memory index is a 64-bit general
		// register, and never to RAX, R10 or R11.
		bool trackIndex = indirect && site.indexRegister.IsGPR64();
		if (trackIndex)
			trackIndex = !(site.indexRegister is Iced.Intel.Register.RAX or Iced.Intel.Register.R10 or Iced.Intel.Register.R11);
		// The map is keyed by function start, and the loop below reads it to pin the index
		// register to the value that selects each target.
		Dictionary<long, Number>? indexNumbers = trackIndex ? new Dictionary<long, Number>() : null;
		Function?[] functions = indirect
			? IndirectCallTargets(state, site.step, widths, indexNumbers)
			: new Function?[] { LocalCallTarget(site.step) };
		(Function?, CallingConvention)[] targets = functions.Select(site.ResolveTarget).ToArray();

		// CheckCall is skipped only for a syscall under the SystemV fallback; otherwise it runs
		// once per distinct convention.
		if (site.fallback != CallingConvention.SystemV || site.step.Instruction.Code != Code.Syscall)
		{
			foreach (var group in targets.GroupBy(target => target.Item2))
				CheckCall(state, group.Key, where, indirect && group.Any(target => target.Item1 is not null));
		}

		var returned = new HashSet<(CallingConvention, CallValue, Number?)>();
		foreach (var (function, abi) in targets)
		{
			State callState = state;
			Number? indexNumber = null;
			if (function is not null && indexNumbers is not null && indexNumbers.TryGetValue(function.Start, out Number number))
			{
				callState = state.Copy();
				site.SetIndexNumber(callState, number);
				// The index value is carried past the call only when the convention preserves that
				// register.
				if (Preserved(abi).Contains(site.indexRegister))
					indexNumber = number;
			}
			CallValue[] values = function?.Abi is null
				? UnknownReturns
				: AnalyzeCall(calls, function, abi, CallArguments.Read(callState, abi));
			foreach (CallValue value in values)
				returned.Add((abi, value, indexNumber));
		}

		foreach (var (abi, value, indexNumber) in returned)
		{
			var returnState = new ReturnState();
			returnState.Abi = abi;
			// With a single outcome the incoming state is reused instead of copied.
			State result = returned.Count == 1 ? state : state.Copy();
			if (indexNumber is Number number)
				site.SetIndexNumber(result, number);
			result.Compare = null;
			foreach (Iced.Intel.Register register in CallClobbers(returnState.Abi))
				Write(result, register, register == Iced.Intel.Register.RAX ? value.Apply(default) : default, new Change(where, "вызов может изменить регистр по ABI"), false);
			if (result.Stack is long stack)
			{
				returnState.stack = stack;
				// With the stack at 1000, the erased range starts at 872 and has size 160 under
				// Windows, 128 otherwise.
				Erase(result, returnState.stack - 128, returnState.Abi == CallingConvention.Windows ? 160 : 128);
				foreach (long slot in result.Slots.Keys.Where(returnState.IsAboveStack).ToArray())
				{
					StackCell cell = result.Slots[slot];
					result.Slots[slot] = cell with { Value = cell.Value with { Number = default } };
				}
			}
			result.ForgetStackValues(specialized);
			yield return result;
		}
	}

	private enum CallingConvention
	{
		Windows,
		SystemV,
	}

	private enum FixupKind
	{
		Relative,
		Jump,
		Jump8,
		Jump16,
		Import,
		CodeAddress,
		DataAddress,
		X86Address,
		X16Address,
		RiscVJump,
		RiscVBranch,
		RiscVAddress,
		ArmBranch,
		ArmCondition,
		ArmAddress,
		ArmPage,
		ArmPageOffset,
	}

	private enum Lifetime
	{
		Bind,
		End,
	}

	private enum RiscVForm
	{
		Register,
		Immediate,
		Shift,
		Upper,
		Branch,
		Jump,
		JumpRegister,
		Load,
		Store,
		Fence,
		Fixed,
	}
}
