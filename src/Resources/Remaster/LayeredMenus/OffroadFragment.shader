Shader "Remaster/LayeredMenus/OffroadFragment"
