/*
 * Names four editing modes: crop, redact, annotate and adjust.
 */
namespace Talmemex;

enum EditMode { Crop, Redact, Annotate, Adjust }
