Shader "Remaster/Roadster3D/RoadsterHalo"
