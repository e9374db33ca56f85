Shader "Remaster/BrazilTest/Canyon"
