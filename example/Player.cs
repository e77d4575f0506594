/*
 * Start reads and configures the attached Rigidbody, adds components by type name and applies
 * forces, mostly through members that the engine declarations mark obsolete as upgradable; Density
 * and Mode supply the fixed values 1 and 0.
 */
using UnityEngine;
using UnityEngine.Experimental.Director;

public class Player : MonoBehaviour
{
    Playable playable;
    GUIText label;
    public Joint joint;
    public string componentName = "Joint";

    void Start()
    {
        var body = GetComponent<Rigidbody>();
        body.sleepVelocity = 0.5f;
        if (body.isSleeping)
            body.Wake("start");
        if (gameObject.GetActive())
            body.mass = Rigidbody.GetGravity();
        body.AttachTo(joint);
        rigidbody.SetDensity(Density());
        gameObject.AddComponent("Rigidbody");
        gameObject.AddComponent(componentName);
        body.AddForce(10f, 2f);
        if (body.mass > 1)
            body.AddForce(10f, Mode());
    }

    float Density() { return 1; }
    float Mode() { return 0; }
}
