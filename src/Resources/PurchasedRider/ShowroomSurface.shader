Shader "PurchasedRider/ShowroomSurface"
