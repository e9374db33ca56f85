Shader "Remaster/GermanyPolish/Roadside"
