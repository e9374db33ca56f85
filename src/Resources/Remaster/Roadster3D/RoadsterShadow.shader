Shader "Remaster/Roadster3D/RoadsterShadow"
