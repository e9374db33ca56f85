Shader "Remaster/GermanyLab/Snow"
