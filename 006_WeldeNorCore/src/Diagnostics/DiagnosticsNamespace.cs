// ReceiptExtractionShared.cs imports this namespace but uses no type from it; the declaration
// keeps the import valid.
namespace WeldeNor.Core.Diagnostics;
