Shader "Maps/IsleOfMan/Surface"
