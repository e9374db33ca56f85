Shader "Remaster/Fleet3D/FleetPaint"
