Shader "Remaster/BrazilTest/Driveway"
