/*
 * Immutable record holding one event: sequence number, timestamp, correlation id, kind, severity,
 * component, action, message and string data.
 */
using System;
using System.Collections.Generic;

namespace NorreZa.Core;

/// <summary>
/// Record equality compares Data by reference, so two events with equal dictionary contents but
/// different instances are unequal.
/// </summary>
public sealed record GalvirenSpyEvent(
    long Sequence,
    DateTimeOffset TimestampUtc,
    Guid CorrelationId,
    GalvirenSpyEventKind Kind,
    GalvirenSpySeverity Severity,
    string Component,
    string Action,
    string Message,
    IReadOnlyDictionary<string, string> Data);
