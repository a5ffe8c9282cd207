namespace PdfStudio.App.Dialogs;

/// <summary>En knapp i <see cref="Dialog.Show{T}"/>: texten, värdet den ger, sorten (Btn, primary, danger) och en
/// kontroll som håller dialogen öppen när den svarar false.</summary>
public sealed record DialogButton<T>(string Label, T Value, string Kind = "Btn", Func<bool>? Validate = null);
