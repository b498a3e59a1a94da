using System;
using System.Threading;
using System.Threading.Tasks;

namespace WeldeNor.UI.Services;

/// <summary>
/// Read-only view of shell-owned UI state (status text).
/// Surfaced for the tutorial framework via dependency injection.
/// </summary>
public interface IShellState
{
    /// <summary>Current status line shown in the footer (the plain-text mirror of the shell's rich status content).</summary>
    string StatusMessage { get; }

    /// <summary>
    /// Sets the status line as already-composed plain text (a confirmation, validation report, or
    /// other UI-authored message). Clears the rich status content. May call UI routines.
    /// </summary>
    void SetStatusMessage(string message);

    /// <summary>True while the in-flight export has uncommitted edits and a re-export would change the result.</summary>
    bool IsDirty { get; }

    /// <summary>True while an export is in progress (the export command is running).</summary>
    bool IsSaving { get; }

    /// <summary>
    /// Re-fetches the company's VAT statuses from Procountor and re-creates the VAT-status menu
    /// options, re-localizing the whole menu. Call after anything that changes the available
    /// statuses (e.g. the Procountor settings dialog having been opened).
    /// </summary>
    void RefreshVatStatusOptions();

    /// <summary>
    /// Re-fetches the company's enabled expense types from Procountor and re-creates the
    /// expense-type menu options — for accountant accounts, the enabled expense categories of a
    /// selected client company rather than the VAT statuses (expense types do not come with the
    /// company data). A no-op for non-accountant accounts, where VAT statuses are used instead.
    /// </summary>
    void RefreshEnabledExpenseTypes();

    /// <summary>
    /// Re-initializes the shell for a newly imported (or re-prepared) PDF file: sets
    /// the PDF path, resets the view model, localizes the status orbs, and re-runs the
    /// click-through tutorial if it is enabled. May call UI routines.
    /// </summary>
    Task LoadAsync(string pdfPath, CancellationToken cancellationToken = default);

    /// <summary>Text of the license badge at the top-left corner of the shell; null while the license is unknown.</summary>
    string? LicenseBadgeText { get; set; }

    /// <summary>
    /// Logo displayed at the top-left corner of the shell (over the license badge) while the
    /// current license runs a sponsored trial; the path of the badge asset matching the current
    /// theme, or null when there is no trial sponsor.
    /// </summary>
    string? SponsorLogoPath { get; set; }

    /// <summary>Whether the license allows attaching a PDF as an expense claim document (Expense and Full app licenses).</summary>
    bool IsExpenseClaimAllowed { get; set; }

    /// <summary>
    /// Whether the AI extraction feature is offered, i.e. whether the <c>ocr</c> binary was found
    /// next to this executable. When false, the AI-related settings are hidden and the AI
    /// extraction button disabled.
    /// </summary>
    bool IsAiExtractionAvailable { get; set; }

    /// <summary>Raised on the UI thread when a privileged state check found a license problem while the shell is shown.</summary>
    event EventHandler LicenseProblemDetected;
}
