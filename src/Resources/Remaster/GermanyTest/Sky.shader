Shader "Remaster/GermanyTest/Sky"
