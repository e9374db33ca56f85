Shader "Remaster/BrazilTest/Bridge"
