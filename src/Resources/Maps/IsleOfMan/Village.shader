Shader "Maps/IsleOfMan/Village"
