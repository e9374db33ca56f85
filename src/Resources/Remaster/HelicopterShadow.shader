Shader "Remaster/HelicopterShadow"
