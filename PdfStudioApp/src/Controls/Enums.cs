namespace PdfStudio.App.Controls;

/// <summary>Verktyget som visaren arbetar med.</summary>
public enum Tool { Select, Hand, Highlight, Underline, StrikeOut, Note, FreeText, Ink, Rect, Line, Arrow, Ellipse, Whiteout, RedactArea, RedactText, Stamp, Signature }

public enum ZoomMode { Custom, FitWidth, FitPage }

/// <summary>Sidlayout; sparas som "continuous", "single" och "two".</summary>
public enum PageLayout { Continuous, Single, Two }

public enum ToastKind { Info, Success, Warning, Error }
