Shader "Remaster/BrazilWorld/SignalGlow"
