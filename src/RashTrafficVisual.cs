using UnityEngine;

public sealed class RashTrafficVisual:MonoBehaviour
{
 public static readonly string[] Families={"roadster","pickup","sedan","suv","sports","truck"};
 public static readonly Color[] Paints={new Color(.75f,.08f,.07f),new Color(.08f,.25f,.72f),new Color(.18f,.46f,.20f),new Color(.84f,.84f,.79f),new Color(.19f,.20f,.22f),new Color(.75f,.31f,.07f),new Color(.49f,.53f,.57f),new Color(.95f,.73f,.07f)};
 static readonly Color[] fleetColors={new Color(.88f,.86f,.81f),new Color(.035f,.27f,.13f),new Color(.94f,.65f,.055f),new Color(.66f,.05f,.035f),new Color(.045f,.22f,.58f),new Color(.028f,.032f,.038f),Color.white};
 SpriteRenderer image;Transform vehicle;public bool SideViewOnly;public float GroundDistance;public RashRoadster3D Roadster{get;private set;}public RashFleet3D Fleet{get;private set;}
 public void SetMotion(float speed,bool braking){if(Fleet)Fleet.SetMotion(speed,braking);if(Roadster)Roadster.SetMotion(speed,braking);}
 public Transform VehicleRoot=>vehicle;readonly Sprite[] front=new Sprite[4],rear=new Sprite[4];
 public int NativeType{get;private set;}=-1;public int CountryIndex{get;private set;}=-1;
 public bool ShowingFront{get;private set;}public float ViewAngle{get;private set;}public float VisibleWidth{get;private set;}
 public int PaintIndex{get;private set;}public string ModelKey=>RashTrafficCatalog.PackModel(NativeType)?.key??Family;
 public bool FactoryPaint=>RashTrafficCatalog.PackModel(NativeType)!=null&&PaintIndex==6;
 public Color PaintColor=>RashTrafficCatalog.PackModel(NativeType)==null?Paints[PaintIndex]:fleetColors[PaintIndex];
 public float GroundClearance{get;private set;}
 public string Family{get;private set;}
 public string SideTextureName=>Family+"_rear_3";
 public void Initialize(Transform root,int variant=0)
 {
  PaintIndex=Mathf.Abs(variant)%Paints.Length;
  vehicle=root;image=GetComponent<SpriteRenderer>();
  Family=Families[Mathf.Abs(variant)%Families.Length];
  LoadViews("RoadRash3/Vehicles/");
  if(!Fleet)Fleet=gameObject.AddComponent<RashFleet3D>();
  Fleet.Initialize(root,image,this,null);
  // The shared 3D roadster stands in only where the fleet has no model; it waits disabled until then.
  if(!Roadster){Roadster=gameObject.AddComponent<RashRoadster3D>();Roadster.Initialize(this,image);Roadster.enabled=false;}
 }
 public void SetNativeType(int type,int country,int paintIndex=0)
 {
  string family=Families[RashTrafficCatalog.Family(type)];NativeType=type;
  if(RashTrafficCatalog.PackModel(type)!=null)PaintIndex=Mathf.Clamp(paintIndex,0,6);
  // Skips reloading the textures when neither country nor family changed.
  if(CountryIndex==country&&Family==family)return;
  CountryIndex=country;Family=family;
  LoadViews("RoadRash3/"+RashTrafficCatalog.Country(country).assetRoot+"/");
 }
 void LoadViews(string root)
 {
  Texture2D fullFront=Resources.Load<Texture2D>(root+Family+"_front_0"),fullRear=Resources.Load<Texture2D>(root+Family+"_rear_0");
  for(int i=0;i<4;i++)
  {
   // Sprite.Create makes new objects, so the old ones are destroyed before they are replaced.
   if(front[i])Destroy(front[i]);if(rear[i])Destroy(rear[i]);
   // Views 0–2 take their scale from the level-0 texture's width, so all angles draw at the same
   // size. A 418-pixel-wide level-0 image gives 100 pixels per unit, which makes it 4.18 units
   // wide.
   front[i]=Make(Resources.Load<Texture2D>(root+Family+"_front_"+i),i==3?0:fullFront.width/4.18f);
   rear[i]=Make(Resources.Load<Texture2D>(root+Family+"_rear_"+i),i==3?0:fullRear.width/4.18f);
  }
  image.sprite=rear[0];
 }
 static Sprite Make(Texture2D texture,float pixelsPerUnit)
 {
  // The side view gets a scale of 0, so it is sized by its own width and always spans 8.36 units.
  if(pixelsPerUnit==0)pixelsPerUnit=texture.width/8.36f;
  return Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,0),pixelsPerUnit,0,SpriteMeshType.FullRect);
 }
 /// <summary>
 /// Runs before each camera culls, so every camera sees the view that fits its own angle.
 /// </summary>
 void OnEnable(){Camera.onPreCull+=PrepareForCamera;}
 void OnDisable(){Camera.onPreCull-=PrepareForCamera;}
 public void PrepareForCamera(Camera camera)
 {
  if(!image||!vehicle||!camera)return;
  bool fleet=Fleet&&Fleet.Prepare(camera);
  // Disabling the roadster shows the sprite again, so the fleet's hidden sprite is hidden anew.
  if(Roadster&&Roadster.enabled==fleet){Roadster.enabled=!fleet;if(fleet)image.enabled=false;}
  if(fleet||Roadster&&Roadster.Prepare(camera)){VisibleWidth=4.18f;GroundClearance=.025f;return;}
  Vector3 toCamera=camera.transform.position-vehicle.position;toCamera.y=0;Vector3 flat=toCamera.normalized;
  float forward=Vector3.Dot(vehicle.forward,flat);float side=Vector3.Dot(vehicle.right,flat);
  // Abs(forward) keeps the angle within ±90°. The sign of side only chooses the flip.
  ShowingFront=forward>0;ViewAngle=Mathf.Atan2(side,Mathf.Abs(forward))*Mathf.Rad2Deg;float angle=Mathf.Abs(ViewAngle);
  // Bands on the absolute angle: up to 12° is level 0, up to 40° is 1, up to 70° is 2, and beyond
  // that is the side view.
  int level=angle>70?3:angle>40?2:angle>12?1:0;
  bool side3=SideViewOnly||level==3;
  image.sprite=side3?rear[3]:ShowingFront?front[level]:rear[level];
  image.flipX=side3?Vector3.Dot(vehicle.forward,camera.transform.right)<0:side<0;
  transform.localScale=Vector3.one;
  VisibleWidth=image.sprite.bounds.size.x;
  // Moves the sprite toward the camera by half the vehicle's footprint along the view. Head-on
  // gives 4.18, and broadside gives 2.09.
  float visualHalf=(Mathf.Abs(forward)*8.36f+Mathf.Abs(side)*4.18f)*.5f;
  Vector3 pos=vehicle.position+flat*visualHalf;GroundClearance=0;
  if(RashRemaster.Enabled&&RashCourse.Data!=null)
  {
   Vector3 along=Quaternion.Euler(0,RashCourse.Heading(GroundDistance),0)*Vector3.forward;
   float distance=GroundDistance+Vector3.Dot(pos-vehicle.position,along);
   float outward=Mathf.Abs(Vector3.Dot(camera.transform.right,along))*image.sprite.bounds.size.x*.5f;
   // Takes the highest elevation under the sprite's centre and both edges, so neither edge sinks
   // into a rise.
   float ground=Mathf.Max(RashCourse.Elevation(distance),Mathf.Max(RashCourse.Elevation(distance-outward),RashCourse.Elevation(distance+outward)));
   pos.y=ground+.025f;GroundClearance=pos.y-ground;
  }
  transform.position=pos;
  transform.rotation=Quaternion.Euler(0,camera.transform.eulerAngles.y,0);
 }
 void OnDestroy(){foreach(Sprite s in front)if(s)Destroy(s);foreach(Sprite s in rear)if(s)Destroy(s);}
}
