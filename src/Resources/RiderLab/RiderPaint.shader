Shader "RiderLab/RiderPaint" { Properties { _CrashWear ("Crash wear", Float) = 0 } }
