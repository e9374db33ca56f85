Shader "Remaster/BrazilWorld/BrazilFoliage"
