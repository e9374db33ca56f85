Shader "Remaster/GermanyDev/Ice"
