Shader "Remaster/GermanyTest/Landmark"
