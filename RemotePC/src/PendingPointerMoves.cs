namespace RemotePC;

// Pointer motion has a single meaningful destination. Retaining only the newest
// movement bounds work by visible endpoints instead of mouse-event rate.
//
// Wheel input is handled separately: consecutive wheel packets of the same kind,
// direction and coordinates are merged up to a fixed bound, and a merged wheel is
// split back into packets no larger than that bound when sent.
internal sealed class PendingPointerMoves
{
	internal const int WheelPacketLimit = 1200; // ten Windows detents at WHEEL_DELTA = 120
	internal const int WheelBatchLimit = 1200;
	/// <summary>
	/// Epoch keeps commands from different epochs from being merged.
	/// </summary>
	internal sealed class Item
	{
		internal InputCommand Command;
		internal readonly int Epoch;
		public Item(InputCommand command, int epoch) { Command = command; Epoch = epoch; }
	}
	private readonly object gate = new();
	private Item? tail;

	internal Item Enqueue(InputCommand command, int epoch, bool coalesce = true)
	{
		lock (gate)
		{
			if (!coalesce)
			{
				// A non-coalesced command ends the mergeable run, so later moves cannot fold into
				// anything queued before it.
				tail = null;
				return new(command, epoch);
			}
			if (command.Kind == "move" && tail is { Command.Kind: "move" } && tail.Epoch == epoch)
			{
				// Always retain the newest sample, including an unchanged hover position.
				tail.Command = command;
				// A null return means the command was merged into an item already queued and
				// nothing new needs to be sent.
				return null!;
			}
			if ((command.Kind is "wheel" or "hwheel") && command.Delta != 0 && tail is { Command: var oldWheel } &&
				oldWheel.Kind == command.Kind && tail.Epoch == epoch)
			{
				// Summed as long so two large deltas cannot overflow before the limit check.
				long total = oldWheel.Delta + (long)command.Delta;
				// The same-direction comparison preserves direction semantics; only
				// absolute bounded wheel quantity is merged.
				bool sameDirection = Math.Sign(oldWheel.Delta) == Math.Sign(command.Delta);
				// Apart from Delta the commands must be equal, so a wheel at different coordinates
				// starts a new item.
				if (oldWheel with { Delta = command.Delta } == command && sameDirection && Math.Abs(total) <= WheelPacketLimit)
				{
					tail.Command = oldWheel with { Delta = (int)total };
					return null!;
				}
			}
			// An unrelated command is a motion barrier. A later/same-origin move must
			// never jump ahead of it or travel to a stale remote position afterwards.
			var item = new Item(command, epoch);
			tail = command.Kind is "move" or "wheel" or "hwheel" ? item : null;
			return item;
		}
	}
	internal InputCommand Take(Item item)
	{
		// The tail is cleared only if it is still this item, so a command already taken is never
		// changed afterwards.
		lock (gate) { if (tail == item) tail = null; return item.Command; }
	}
	/// <summary>
	/// A delta of 2500 is sent as 1200, 1200 and 100; a zero wheel delta yields no packets.
	/// </summary>
	internal static IEnumerable<InputCommand> Packets(InputCommand snapshot)
	{
		if (snapshot.Kind is not ("wheel" or "hwheel")) { yield return snapshot; yield break; }
		long remaining = snapshot.Delta;
		while (remaining != 0)
		{
			int delta = (int)Math.Clamp(remaining, -WheelPacketLimit, WheelPacketLimit);
			yield return snapshot with { Delta = delta };
			remaining -= delta;
		}
	}
	internal static async Task SendPackets(InputCommand snapshot, Func<bool> authorized, Func<InputCommand, Task> send)
	{
		foreach (var packet in Packets(snapshot))
		{
			// Authorization is checked before every packet so a split wheel stops as soon as
			// access is withdrawn.
			if (!authorized()) return;
			await send(packet);
		}
	}
}
