Shader "Remaster/BrazilTest/River"
