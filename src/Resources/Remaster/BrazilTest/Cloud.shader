Shader "Remaster/BrazilTest/Cloud"
