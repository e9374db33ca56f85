Shader "Maps/IsleOfMan/Detail"
