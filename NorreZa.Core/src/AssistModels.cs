/*
 * Declares shared enums for two system slots, pending-activation states with fixed numeric values,
 * and spy event kinds and severities.
 */
namespace NorreZa.Core;

public enum GalvirenSystemSlot { A, B }

public enum PendingActivationState { Reserved = 0, WriteVerified = 1, CancelRequested = 2 }

public enum GalvirenSpyEventKind { Lifecycle, Flow, State, Dependency, Http, Data, Hash, Anomaly, Warning, Error }

public enum GalvirenSpySeverity { Trace, Info, Success, Warning, Error }
