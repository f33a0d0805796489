/*
 * Holds three pieces of assistant UI state: the current page, the page to return to after a
 * confirmation, and an expanded flag. Each setter saves the old value, assigns the new one, then
 * passes both as strings to TraceChange, which emits a GalvirenSpy State event only when they
 * differ. ResetForAuthenticatedTray restores all three defaults together and emits one combined
 * event.
 */
namespace NorreZa.Core;

/// <summary>
/// GUI-nélkül tesztelhető, csak előtérszálról módosítandó Assistant állapotgép.
/// Minden tényleges változás GalvirenSpy kontextusú auditnyomot ad.
/// </summary>
public sealed class GalvirenAssistStateMachine
{
    /// <summary>
    /// Home is the starting page, and ResetForAuthenticatedTray sets it again.
    /// </summary>
    public AssistPageKind CurrentPage { get; private set; } = AssistPageKind.Home;
    /// <summary>
    /// GalvirenLite is the default both initially and after ResetForAuthenticatedTray; keep the two in
    /// step.
    /// </summary>
    public AssistPageKind PageBeforeConfirmation { get; private set; } = AssistPageKind.GalvirenLite;
    public bool IsExpanded { get; private set; }

    public void Navigate(AssistPageKind page)
    {
        // The old value is read before the assignment so the trace can report the transition;
        // navigating from Home to Home emits nothing.
        var old = CurrentPage;
        CurrentPage = page;
        TraceChange("current-page", old.ToString(), page.ToString());
    }

    public void SetPageBeforeConfirmation(AssistPageKind page)
    {
        var old = PageBeforeConfirmation;
        PageBeforeConfirmation = page;
        TraceChange("page-before-confirmation", old.ToString(), page.ToString());
    }

    public void SetExpanded(bool expanded)
    {
        var old = IsExpanded;
        IsExpanded = expanded;
        TraceChange("expanded", old.ToString(), expanded.ToString());
    }

    public void ResetForAuthenticatedTray()
    {
        var oldPage = CurrentPage;
        var oldConfirmationPage = PageBeforeConfirmation;
        // All three old values are captured before any is overwritten, so the combined event
        // reports the true prior state.
        var oldExpanded = IsExpanded;

        CurrentPage = AssistPageKind.Home;
        PageBeforeConfirmation = AssistPageKind.GalvirenLite;
        IsExpanded = false;

        // Unlike TraceChange, this emits every time, even when all three values were already at
        // their defaults.
        GalvirenSpyRuntime.Emit(
            GalvirenSpyEventKind.State,
            GalvirenSpySeverity.Info,
            "Assistant.StateMachine",
            "authenticated-tray-reset",
            "A központi Assistant state machine hitelesített tray alapállapotra váltott.",
            new Dictionary<string, string?>
            {
                ["old_page"] = oldPage.ToString(),
                ["new_page"] = CurrentPage.ToString(),
                ["old_confirmation_page"] = oldConfirmationPage.ToString(),
                ["new_confirmation_page"] = PageBeforeConfirmation.ToString(),
                ["old_expanded"] = oldExpanded.ToString(),
                ["new_expanded"] = IsExpanded.ToString()
            });
    }

    private static void TraceChange(string property, string previous, string current)
    {
        // Values are compared by their ordinal ToString text; SetExpanded(false) while already
        // false compares "False" with "False" and returns without emitting.
        if (string.Equals(previous, current, StringComparison.Ordinal)) return;

        GalvirenSpyRuntime.Emit(
            GalvirenSpyEventKind.State,
            GalvirenSpySeverity.Info,
            "Assistant.StateMachine",
            property,
            $"{property}: {previous} → {current}",
            new Dictionary<string, string?>
            {
                ["property"] = property,
                ["old_state"] = previous,
                ["new_state"] = current,
                ["writer"] = "GalvirenAssistStateMachine"
            });
    }
}
