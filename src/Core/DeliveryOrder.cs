/*
 * Decides whether a job may be inserted given earlier jobs, tracking each process's highest
 * inserted order and when each candidate began waiting only on recovering jobs; Inserted and
 * Removed clear that wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValriNor.Core;

public sealed class DeliveryOrder
{
    public readonly record struct Entry(long Order, uint ProcessId, bool Ready, bool Card, bool Recovering, bool Overtaken);

    private double recoveringWait;
    private readonly Dictionary<uint, long> inserted = new();
    private readonly Dictionary<long, double> recoveringSince = new();

    public DeliveryOrder(double recoveringWaitSeconds = 8.0)
    {
        recoveringWait = recoveringWaitSeconds;
    }

    public bool InsertedLater(uint processId, long order)
    {
        return processId != 0 && inserted.GetValueOrDefault(processId) > order;
    }

    public bool CanInsert(Entry candidate, IEnumerable<Entry> jobs, double now)
    {
        // Earlier non-card jobs block; an overtaken one blocks only if it shares the candidate's
        // nonzero process and nothing later from it was inserted.
        var preceding = jobs.Where(e => e.Order < candidate.Order && !e.Card
            && (!e.Overtaken || e.ProcessId != 0 && e.ProcessId == candidate.ProcessId && !InsertedLater(e.ProcessId, e.Order))).ToArray();
        if (preceding.Length == 0)
        {
            recoveringSince.Remove(candidate.Order);
            return true;
        }
        if (preceding.Any(e => !e.Recovering))
        {
            recoveringSince.Remove(candidate.Order);
            return false;
        }
        // The first call starts the timer: with the default 8 seconds, first seen at 100, it
        // passes from 108.
        var started = recoveringSince.TryGetValue(candidate.Order, out var existing) ? existing : now;
        if (!recoveringSince.ContainsKey(candidate.Order)) recoveringSince[candidate.Order] = now;
        return now - started >= recoveringWait;
    }

    public void Inserted(uint processId, long order)
    {
        if (processId != 0)
            inserted[processId] = Math.Max(inserted.GetValueOrDefault(processId), order);
        recoveringSince.Remove(order);
    }

    public void Removed(long order)
    {
        recoveringSince.Remove(order);
    }
}
