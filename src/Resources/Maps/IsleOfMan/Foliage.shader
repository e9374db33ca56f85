Shader "Maps/IsleOfMan/Foliage"
