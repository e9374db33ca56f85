Shader "Maps/IsleOfMan/SignText"
