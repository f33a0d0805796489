/*
 * Declares enums for assist state categories, state severities whose integer values run from
 * Unknown up to Critical, and assist page kinds.
 */
namespace NorreZa.Core;

public enum GalvirenAssistStateCategory { General, Update, License, Storage, Connectivity, PackageSecurity, Usb, Recovery }
public enum GalvirenAssistStateSeverity { Unknown, Healthy, Information, Warning, Error, Critical }
public enum AssistPageKind { Access, Home, GalvirenLite, Status, LicenseManagement, Media, Confirmation, Operation, Update, Diagnostic, Result, Menu }
