Shader "Remaster/BrazilHD/OilSlick"
