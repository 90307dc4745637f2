using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
using Microsoft.DirectX.DirectInput;
using DSound = Microsoft.DirectX.DirectSound;
using D = Microsoft.DirectX;
using static RollinCoaster.Coaster;

namespace RollinCoaster
{
  /// <summary>
  /// Rollin' Ball
  /// </summary>
  public class RollinBall : GenericSceneObject
  {
    /// <summary>
    /// Ball state: motion, physical properties and the per-frame coaster contact data.
    /// </summary>
    public Movement move;
    public RollinProp rollinProp;
    public CoasterRideData ride;

    public float textureWeight;

    /// <summary>
    /// RollinBall
    /// </summary>
    public RollinBall()
    {
      move = new Movement();
      rollinProp = new RollinProp();
      ride = new CoasterRideData();
    } // RollinBall



    // checks if the ball is on the ground
    public bool CheckGround(GroundMap groundMap, Counter counter,
                            out Plane plane, out float distToGround)
    {
      // Returns true when within contact distance of the ground; plane and distance are returned
      // for the physics.
      bool isOffBounds;
      float U, V;
      int rowNum, colNum;

      // check if it is on the ground mesh
      // both ignore border
      isOffBounds = groundMap.FindIndex(
          move.position.X, move.position.Z,
          out rowNum, out colNum,
          out U, out V);

      // if it is off bound, we don't need to find plane.
      if (isOffBounds)
      {
        plane = new Plane();
        distToGround = float.MaxValue;
        return false;
      } // if isOffBound

      // find the plane the ball is resting on
      float deltaX = GameSetup.worldXSize / groundMap.numColsFine / 100;
      Vector3 A = new Vector3(move.position.X - deltaX, 0f, move.position.Z + 2 * deltaX);
      Vector3 B = new Vector3(move.position.X - deltaX, 0f, move.position.Z - deltaX);
      Vector3 C = new Vector3(move.position.X + 2 * deltaX, 0f, move.position.Z - 2 * deltaX);

      A.Y = groundMap.Height(A.X, A.Z);
      B.Y = groundMap.Height(B.X, B.Z);
      C.Y = groundMap.Height(C.X, C.Z);

      // The point order A, C, B sets which way the normal faces.
      plane = Plane.FromPoints(A, C, B);

      // see if the plane being slightly lower or higher will cause intersection
      // this is to make sure that the plane we calc does not sink under rollin ball
      Vector3 normal = CommonTasks.PlaneNormal(plane);
      IntersectInformation infoUp, infoDown;

      // intersect with way of reach the (graphical) side of the plane
      bool isUp = Microsoft.DirectX.Direct3D.Geometry.IntersectTri(A, C, B, move.position, -normal, out infoUp);

      // intersect with way of reach the other (graphical) side of the plane
      bool isDown = Microsoft.DirectX.Direct3D.Geometry.IntersectTri(A, C, B, move.position, normal, out infoDown);

      // if notch above, the plane is "below the ground, 
      // if not notch below, the plane may be too high
      if (!(isUp | isDown))
      {
        // both does not notch, so there is no need to worry about d missing it
        distToGround = move.position.Y - groundMap.Height(move.position.X, move.position.Z);
        if (distToGround < rollinProp.radius * 0.5f) return true;
        else return false;
      } // if !(up & isDown)
      else
      {
        // find distance to ground 
        if (isUp) distToGround = infoUp.Dist;
        else distToGround = -infoDown.Dist;


        // only "on the surface" if the distance is less than the radius of the ball
        if (distToGround <= rollinProp.radius) return true;
        else return false;
      } // else
    } // CheckGround




    // checks if the ball is on the Lava
    public bool CheckLava(LavaMap lava, Level level,
        Counter counter, out Plane plane, out float distToLava)
    {
      bool isOffBounds;
      float U, V;
      int rowNum, colNum;

      // check if it is on the ground mesh
      // both ignore border
      isOffBounds = lava.FindIndexLava(level,
          move.position.X, move.position.Z,
          out rowNum, out colNum,
          out U, out V);

      // if it is off bound, we don't need to find plane.
      if (isOffBounds)
      {
        plane = new Plane();
        distToLava = float.MaxValue;
        return false;
      } // if isOffBound

      // find the plane the ball is resting on
      float deltaX = GameSetup.worldXSize / lava.numColsFine / 100;
      Vector3 A = new Vector3(move.position.X - deltaX, 0f, move.position.Z + 2 * deltaX);
      Vector3 B = new Vector3(move.position.X - deltaX, 0f, move.position.Z - deltaX);
      Vector3 C = new Vector3(move.position.X + 2 * deltaX, 0f, move.position.Z - 2 * deltaX);

      A.Y = lava.Height(level, A.X, A.Z);
      B.Y = lava.Height(level, B.X, B.Z);
      C.Y = lava.Height(level, C.X, C.Z);

      plane = Plane.FromPoints(A, C, B);

      // see if the plane being slightly lower or higher will cause intersection
      // this is to make sure that the plane we calc does not sink under rollin ball
      Vector3 normal = CommonTasks.PlaneNormal(plane);
      IntersectInformation infoUp, infoDown;

      // intersect with way of reach the (graphical) side of the plane
      bool isUp = Microsoft.DirectX.Direct3D.Geometry.IntersectTri(A, C, B, move.position, -normal, out infoUp);

      // intersect with way of reach the other (graphical) side of the plane
      bool isDown = Microsoft.DirectX.Direct3D.Geometry.IntersectTri(A, C, B, move.position, normal, out infoDown);

      // find distance to ground 
      distToLava = move.position.Y - lava.Height(level, move.position.X, move.position.Z);

      // if notch above, the plane is "below the ground, 
      // if not notch below, the plane may be too high
      if (!(isUp | isDown))
      {
        // both does not notch, so there is no need to worry about d missing it
        if (distToLava < rollinProp.radius * 0.5f) return true;
        else return false;
      } // if !(up & isDown)
      else
      {
        // find distance to ground 
        if (isUp) distToLava = infoUp.Dist;
        else distToLava = -infoDown.Dist;


        // only "on the surface" if the distance is less than the radius of the ball
        if (distToLava <= rollinProp.radius) return true;
        else return false;
      } // else
    } // CheckLava




    // checks which coaster surface the ball is on
    // also check if ball has hit a railing
    public void CheckCoaster(Coaster coaster, Counter counter)
    {
      // Nearest positive railing distance seen; it is not written back to ride.
      float minRailingDist = float.MaxValue;

      // Reset every frame so stale contact from the previous frame never remains.
      ride.distToCoaster = float.MaxValue;
      ride.isOnSurface = false;
      ride.isOnCoaster = false;
      bool foundSegment = false;
      bool foundRailing = false;

      // FindSegment also fills ride, including isOnCoaster and segsFound, which the code below
      // relies on.
      CoasterSegment[] potentialSegments = coaster.FindSegment(move.position, rollinProp.radius, ride);
      CoasterRailing[] railings = coaster.FindRailings(ride);

      int i = 0;
      // Stops at the first railing hit, so later railings are not tested that frame.
      while (!foundRailing & (i < railings.Length))
      {
        // the call stores railing information in "ride"
        foundRailing = railings[i].CheckForImpact(move.position, rollinProp.radius, ride, counter);
        if (ride.distToRailing < minRailingDist & ride.distToRailing > 0)
        {
          minRailingDist = ride.distToRailing;
        }
        i++;
      } // while notFound

      int minISi = 0;
      if (ride.isOnCoaster)
      {
        float minMaterialDist = float.MaxValue;
        // Each candidate is tested on a copy so a failed or farther segment does not corrupt ride.
        CoasterRideData minRide = ride;

        for (int isi = 0; isi < ride.segsFound; isi++)
        {
          CoasterRideData rideTemp = new CoasterRideData(ride);
          if (potentialSegments[isi].FindIndex(move.position, rideTemp, counter))
          {
            foundSegment = true;
            if (rideTemp.distToCoaster < minMaterialDist)
            {
              minMaterialDist = rideTemp.distToCoaster;
              minRide = rideTemp;
              minISi = isi;
            } // if rideTemp
          } // if found segment
        } // for isi
        // selected segment
        ride = minRide;

        // With no segment found minISi stays 0, so this is set from the first candidate anyway.
        ride.segmentNum = potentialSegments[minISi].num;

        // now that a segment has been fond, check if touching the surface
        if (foundSegment)
        {
          // Barycentric blend of per-vertex mixing, weights U, V and 1-U-V.
          ride.mixing = ride.U * potentialSegments[minISi].vertMixing[ride.ix[1], ride.iz[1]] +
              ride.V * potentialSegments[minISi].vertMixing[ride.ix[2], ride.iz[2]] +
              (1f - ride.U - ride.V) * potentialSegments[minISi].vertMixing[ride.ix[0], ride.iz[0]];

          // Heading against the track forward direction at the nearest vertex marks wrong-way
          // riding.
          if (Vector3.Dot(potentialSegments[minISi].forward[ride.ix[0], ride.iz[0]], move.speed) < 0)
            ride.isWrongDirection = true;
          else ride.isWrongDirection = false;

          ride.isOnSurface = false;
          potentialSegments[minISi].CalcOrientationVector(ride);

          // 2% tolerance above the radius so a ball resting on the track is not flickering off it.
          if (ride.distToCoaster > 0 & ride.distToCoaster <= rollinProp.radius * 1.02f)
          {
            if (!ride.isJumping)
              ride.isOnSurface = true;
          }
          else
          {
            // Leaving contact range ends a jump, so the next landing can count as on surface.
            ride.isJumping = false;
          }

          // Progress only moves forward; revisiting earlier segments never lowers it.
          if (ride.segmentNum > ride.lastSegmentNumVisited)
            ride.lastSegmentNumVisited = (ride.segmentNum);

          if (potentialSegments[minISi].isAStartingPoint &
              ride.segmentNum > ride.lastStartingPointVisitied)
          {
            ride.lastStartingPointVisitied = ride.segmentNum;
          } // if segment
        } // if foundSegment
        else
        {
          ride.isOnCoaster = false;
        } // else 
      } // if found coaster
    } // CheckCoaster






    // find segment closest to ball and position the ball near it
    public void PlaceBallAtSegment(Coaster.CoasterSegment segment, Camera camera, float initalSpeedFactor)
    {
      // Resets motion: zero linear speed, a spin along the track right vector scaled by the
      // factor.
      move.position = segment.BallStartPos(rollinProp);
      move.lastPosition = move.position;

      move.speed = new Vector3(0, 0, 0);

      move.angularVel = segment.right[segment.nSurf / 2, segment.nZ - 1] * rollinProp.maxAngularSpeed *
          initalSpeedFactor;
      move.gear = 0;

      camera.PlaceAtSegmentStart(segment, move.position);

      ride.lastSegmentNumVisited = segment.num;
      ride.lastStartingPointVisitied = segment.num;
    } // PlaceBallAtSegment




    // places the ball at the position of the last known segment that started the coaster ride
    public void PlaceBallAtLastSegment(Coaster coaster, Camera camera, Counter counter)
    {
      // Respawn at the last starting point, with a little more spin than at the coaster start.
      PlaceBallAtSegment(coaster.segments[ride.lastStartingPointVisitied], camera, 0.4f);
      PlaceBallAtSurface(coaster, counter);
    } // PlaceBallAtLastSegment




    // places the ball at the position of the start of the coaster ride 
    public void PlaceBallAtCoasterStart(Coaster coaster, Camera camera, Counter counter)
    {

      PlaceBallAtSegment(coaster.segments[0], camera, 0.1f);

      PlaceBallAtSurface(coaster, counter);
    } // PlaceBallAtCoasterStart






    // makes sure the ball placed on the coaster track does not stick into it
    public void PlaceBallAtSurface(Coaster coaster, Counter counter)
    {
      // CheckCoaster must run first so ride has fresh segment data for FindSegment.
      CheckCoaster(coaster, counter);


      CoasterSegment[] potentialSegments = coaster.FindSegment(move.position, rollinProp.radius, ride);
      if (ride.isOnCoaster)
      {
        bool foundSegment = false;
        int isi = 0;
        while (!foundSegment & isi < ride.segsFound)
        {
          foundSegment = (potentialSegments[isi].FindIndex(move.position, ride, counter));
          if (foundSegment)
          {
            Vector3 posOfSegment = potentialSegments[isi].FindPosOfSegment(move.position, ride);
            Vector3 normalDir = CommonTasks.PlaneNormal(ride.coasterPlane);
            // Lifted two radii along the track normal so the ball starts clear of the surface.
            move.position = posOfSegment + normalDir * rollinProp.radius * 2f;
          } // if foundSegment
          isi++;
        } // while foundSeg
      } // if on coaster

      // Matching lastPosition avoids a large velocity from the teleport.
      move.lastPosition = move.position;
    } // PlaceBallAtSurface





    // releases dust sparks between 0 and numSparksPerSec
    public void ReleaseDustSparks(Sparks sparks, int surfaceType, float mixing, Random rand, Counter counter)
    {

      // Expected sparks this frame; the fraction becomes an extra spark with that probability.
      // Example: 2.3 gives 2, plus one with 30% chance.
      float fNumSparks = rollinProp.numSparksPerSec * move.numSparks * counter.dt;
      int nNumSparks = (int)(fNumSparks);

      // take care of fractional part
      if ((float)rand.NextDouble() <= fNumSparks - nNumSparks)
      {
        nNumSparks++;
      } // if extra spark

      for (int i = 0; i < nNumSparks; i++)
      {
        // find approximate position of spark emmission
        Vector3 sparkPos = move.position + move.radius * 0.7f;

        // borrow the color of another material if the "mixing" is above a random number
        bool borrow = false;
        // Higher mixing means fewer borrowed colours.
        if ((float)rand.NextDouble() > mixing) borrow = true;

        // create a spark with a random variation on position, speed and direction
        ColorValue color = Sparks.GetSurfaceColor(surfaceType, borrow);
        sparks.AddSpark(sparkPos + sparks.CalcSparkVariationAdd(rollinProp.radius * 0.4f, rand),
            sparks.CalcSparkVariation(move.speed, 0.1f, rand) * 0.95f, color, rand, counter);
      } // for i
    } // ReleaseDustSparks





    // releases railing sparks between 0 and numSparksPerSec
    public void ReleaseRailingSparks(Sparks sparks, Random rand, Counter counter)
    {
      // Same fractional rounding as dust sparks; all start at the railing contact point.
      float fNumSparks = rollinProp.numRailingSparksPerSec * move.numRailingSparks * counter.dt;
      int nNumSparks = (int)(fNumSparks);

      // take care of fractional part
      if ((float)rand.NextDouble() <= fNumSparks - nNumSparks)
      {
        nNumSparks++;
      } // if extra spark

      for (int i = 0; i < nNumSparks; i++)
      {
        Vector3 sparkPos = ride.railingPoint;
        ColorValue color = sparks.railingSparkColor;
        sparks.AddSpark(sparkPos, move.speed + sparks.CalcSparkSpeedLines(10, rand), sparks.railingSparkColor, rand, counter);
      } // for i
    } // ReleaseRailingSparks
  } // RollinBall
}
