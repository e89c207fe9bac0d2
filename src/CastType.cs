/// <summary>Type de lancement d'un sort.</summary>
public enum CastType
{
    Instant = 0,
    Incantation,
    Canalisation,
}
