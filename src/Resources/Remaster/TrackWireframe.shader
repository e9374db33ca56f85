Shader "Remaster/TrackWireframe"
