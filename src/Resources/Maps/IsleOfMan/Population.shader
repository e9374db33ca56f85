Shader "Maps/IsleOfMan/Population"
