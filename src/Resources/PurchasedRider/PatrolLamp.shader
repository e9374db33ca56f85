Shader "PurchasedRider/PatrolLamp"
