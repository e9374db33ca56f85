Shader "Maps/IsleOfMan/Sign"
