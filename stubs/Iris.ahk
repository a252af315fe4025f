; Placeholder for Iris's own AutoHotkey script, which this repository does not hold.
; The runtime stand-in (stubs/IrisRuntime.cs) only names it in its window.
