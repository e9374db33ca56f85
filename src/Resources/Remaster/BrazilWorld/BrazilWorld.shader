Shader "Remaster/BrazilWorld/BrazilWorld"
