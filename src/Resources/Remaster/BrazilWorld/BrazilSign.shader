Shader "Remaster/BrazilWorld/BrazilSign"
