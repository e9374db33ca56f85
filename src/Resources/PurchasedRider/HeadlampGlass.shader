Shader "PurchasedRider/HeadlampGlass"
