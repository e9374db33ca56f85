Shader "Remaster/BrazilTest/DistantScenery"
