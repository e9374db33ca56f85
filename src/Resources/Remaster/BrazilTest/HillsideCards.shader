Shader "Remaster/BrazilTest/HillsideCards"
