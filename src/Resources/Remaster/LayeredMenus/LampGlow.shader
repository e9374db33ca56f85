Shader "Remaster/LayeredMenus/LampGlow"
