Shader "Maps/IsleOfMan/Facade"
