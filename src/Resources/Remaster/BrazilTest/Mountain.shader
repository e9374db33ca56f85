Shader "Remaster/BrazilTest/Mountain"
