// Stand-in for the game's assembly (Assembly-CSharp): factory machines — assemblers, labs, fractionators,
// ejectors, silos, inserters. Written from the mod's calls only.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct AssemblerComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int recipeId;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public int speed;
    public int speedOverride;
    public int extraSpeed;
    public int time;
    public int extraTime;
    public int extraPowerRatio;
    public bool productive;
    public bool forceAccMode;
    public bool incUsed;
    public bool replicating;
    public int[] served;
    public int[] incServed;
    public int[] needs;
    public int[] produced;

    // One cycle: when idle, checks every input (loop 1), then consumes them (loop 2) and starts; progress
    // then runs at speed (speed mode) or also fills the extra-product meter (productive mode).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(float power, int[] productRegister, int[] consumeRegister)
    {
        if (power < 0.1f || this.recipeExecuteData == null) return 0u;
        if (!this.replicating)
        {
            int[] counts = this.recipeExecuteData.requireCounts;
            int n = counts.Length;
            for (int i = 0; i < n; i++)
            {
                if (this.served[i] < counts[i]) return 0u;
            }
            int level = 10;
            for (int j = 0; j < n; j++)
            {
                int take = counts[j];
                int have = this.served[j];
                int inc = have > 0 ? (int)((long)this.incServed[j] * take / have) : 0;
                int lv = take > 0 ? inc / take : 0;
                if (lv < level) level = lv;
                this.served[j] = have - take;
                this.incServed[j] -= inc;
                if (consumeRegister != null) consumeRegister[this.recipeExecuteData.requires[j]] += take;
            }
            if (level > 10) level = 10;
            if (level < 0) level = 0;
            if (level > 0) this.incUsed = true;
            this.extraPowerRatio = Cargo.powerTable[level];
            this.speedOverride = this.speed;
            this.extraSpeed = 0;
            if (this.productive && !this.forceAccMode) this.extraSpeed = (int)(this.speed * Cargo.incTableMilli[level]);
            else this.speedOverride = (int)(this.speed * (1.0 + Cargo.accTableMilli[level]));
            this.replicating = true;
        }
        RecipeExecuteData recipe = this.recipeExecuteData;
        this.time += (int)(power * this.speedOverride);
        this.extraTime += (int)(power * this.extraSpeed);
        if (recipe.extraTimeSpend > 0 && this.extraTime >= recipe.extraTimeSpend)
        {
            this.extraTime -= recipe.extraTimeSpend;
            Produce(recipe, productRegister);
        }
        if (this.time < recipe.timeSpend) return 1u;
        this.time -= recipe.timeSpend;
        Produce(recipe, productRegister);
        this.replicating = false;
        return 1u;
    }

    void Produce(RecipeExecuteData recipe, int[] productRegister)
    {
        for (int k = 0; k < recipe.products.Length; k++)
        {
            this.produced[k] += recipe.productCounts[k];
            if (productRegister != null) productRegister[recipe.products[k]] += recipe.productCounts[k];
        }
    }

    // needs[i] holds the item id of input i while it is short, 0 otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeeds()
    {
        RecipeExecuteData recipe = this.recipeExecuteData;
        if (recipe == null || this.needs == null) return;
        for (int i = 0; i < this.needs.Length; i++)
            this.needs[i] = i < recipe.requires.Length && this.served[i] < recipe.requireCounts[i] * 2 ? recipe.requires[i] : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        pcPool[this.pcId].SetRequiredEnergy(this.replicating, 1000 + this.extraPowerRatio);
    }
}

public partial struct LabComponent
{
    // Per-hash cost of matrix k (item 6001 + k) for the tech being researched.
    public static int[] matrixPoints = new int[6];
    const int HashTime = 600000;

    public int id;
    public int entityId;
    public int pcId;
    public int nextLabId;
    public bool researchMode;
    public int recipeId;
    public int techId;
    public RecipeExecuteData recipeExecuteData;
    public int speed;
    public int speedOverride;
    public int extraSpeed;
    public int time;
    public int extraTime;
    public int extraPowerRatio;
    public bool productive;
    public bool forceAccMode;
    public bool incUsed;
    public bool replicating;
    public int[] served;
    public int[] incServed;
    public int[] needs;
    public int[] produced;
    public int[] matrixServed;
    public int[] matrixIncServed;

    // Same cycle as the assembler, for matrix recipes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdateAssemble(float power, int[] productRegister, int[] consumeRegister)
    {
        if (power < 0.1f || this.researchMode || this.recipeExecuteData == null) return 0u;
        if (!this.replicating)
        {
            int[] counts = this.recipeExecuteData.requireCounts;
            int n = counts.Length;
            for (int i = 0; i < n; i++)
            {
                if (this.served[i] < counts[i]) return 0u;
            }
            int level = 10;
            for (int j = 0; j < n; j++)
            {
                int take = counts[j];
                int have = this.served[j];
                int inc = have > 0 ? (int)((long)this.incServed[j] * take / have) : 0;
                int lv = take > 0 ? inc / take : 0;
                if (lv < level) level = lv;
                this.served[j] = have - take;
                this.incServed[j] -= inc;
                if (consumeRegister != null) consumeRegister[this.recipeExecuteData.requires[j]] += take;
            }
            if (level > 10) level = 10;
            if (level < 0) level = 0;
            if (level > 0) this.incUsed = true;
            this.extraPowerRatio = Cargo.powerTable[level];
            this.speedOverride = this.speed;
            this.extraSpeed = 0;
            if (this.productive && !this.forceAccMode) this.extraSpeed = (int)(this.speed * Cargo.incTableMilli[level]);
            else this.speedOverride = (int)(this.speed * (1.0 + Cargo.accTableMilli[level]));
            this.replicating = true;
        }
        RecipeExecuteData recipe = this.recipeExecuteData;
        this.time += (int)(power * this.speedOverride);
        this.extraTime += (int)(power * this.extraSpeed);
        if (recipe.extraTimeSpend > 0 && this.extraTime >= recipe.extraTimeSpend)
        {
            this.extraTime -= recipe.extraTimeSpend;
            Produce(recipe, productRegister);
        }
        if (this.time < recipe.timeSpend) return 1u;
        this.time -= recipe.timeSpend;
        Produce(recipe, productRegister);
        this.replicating = false;
        return 1u;
    }

    void Produce(RecipeExecuteData recipe, int[] productRegister)
    {
        for (int k = 0; k < recipe.products.Length; k++)
        {
            this.produced[k] += recipe.productCounts[k];
            if (productRegister != null) productRegister[recipe.products[k]] += recipe.productCounts[k];
        }
    }

    // Research: speed hashes per second (HashTime is 60 ticks at speed 1); each hash costs matrixPoints[k] of
    // matrix k. Returns the hashes finished this tick.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InternalUpdateResearch(float power, float speed, int[] consumeRegister)
    {
        if (power < 0.1f || !this.researchMode || this.techId <= 0 || this.matrixServed == null) return 0;
        int[] points = LabComponent.matrixPoints;
        int level = 10;
        bool any = false;
        for (int k = 0; k < points.Length; k++)
        {
            if (points[k] <= 0) continue;
            if (this.matrixServed[k] < points[k]) return 0;
            int lv = this.matrixIncServed[k] / this.matrixServed[k];
            if (lv < level) level = lv;
            any = true;
        }
        if (!any) return 0;
        if (level > 0) this.incUsed = true;
        this.time += (int)(power * speed * (1.0 + Cargo.accTableMilli[level]) * 10000.0);
        int hashes = 0;
        while (this.time >= HashTime)
        {
            for (int k = 0; k < points.Length; k++)
                if (points[k] > 0 && this.matrixServed[k] < points[k]) return hashes;
            for (int k = 0; k < points.Length; k++)
            {
                if (points[k] <= 0) continue;
                int inc = (int)((long)this.matrixIncServed[k] * points[k] / this.matrixServed[k]);
                this.matrixServed[k] -= points[k];
                this.matrixIncServed[k] -= inc;
                if (consumeRegister != null) consumeRegister[6001 + k] += points[k];
            }
            this.time -= HashTime;
            hashes++;
        }
        // In this stub the finished hashes are only returned, and no research progress is recorded
        // here. In the game, a lab's research update also adds its hashes to the progress of the
        // tech being researched.
        return hashes;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeedsAssemble()
    {
        RecipeExecuteData recipe = this.recipeExecuteData;
        if (recipe == null || this.needs == null) return;
        for (int i = 0; i < this.needs.Length; i++)
            this.needs[i] = i < recipe.requires.Length && this.served[i] < recipe.requireCounts[i] * 2 ? recipe.requires[i] : 0;
    }

    public void UpdateNeedsResearch()
    {
        if (this.needs == null || this.matrixServed == null) return;
        for (int k = 0; k < this.needs.Length && k < this.matrixServed.Length; k++)
            this.needs[k] = matrixPoints[k] > 0 && this.matrixServed[k] < matrixPoints[k] * 4 + 4 ? 6001 + k : 0;
    }

    // Research mode takes matrices 6001..6006; assembly mode runs recipe recpId.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFunction(bool researchMode, int recpId, int techId, SignData[] signPool)
    {
        this.researchMode = researchMode;
        this.replicating = false;
        this.time = 0;
        this.extraTime = 0;
        if (researchMode)
        {
            this.recipeId = 0;
            this.techId = techId;
            this.matrixServed ??= new int[6];
            this.matrixIncServed ??= new int[6];
            this.needs = new int[6];
        }
        else
        {
            this.techId = 0;
            this.recipeId = recpId;
            RecipeProto recipe = recpId > 0 ? LDB.recipes.Select(recpId) : null;
            this.recipeExecuteData = recipe != null ? new RecipeExecuteData(recipe) : null;
            this.productive = recipe != null && recipe.productive;
            int inputs = this.recipeExecuteData?.requires.Length ?? 0;
            int outputs = this.recipeExecuteData?.products.Length ?? 0;
            this.served = new int[inputs];
            this.incServed = new int[inputs];
            this.needs = new int[inputs];
            this.produced = new int[outputs];
        }
        if (signPool != null && this.entityId > 0 && this.entityId < signPool.Length)
            signPool[this.entityId].iconId0 = researchMode ? techId : recpId;
    }

    // Inputs climb to the next lab up the stack; finished products come down from it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOutputToNext(LabComponent[] labPool)
    {
        if (this.nextLabId <= 0 || this.nextLabId >= labPool.Length) return;
        ref LabComponent next = ref labPool[this.nextLabId];
        if (next.id != this.nextLabId || next.researchMode != this.researchMode) return;
        if (this.researchMode)
        {
            if (this.matrixServed == null || next.matrixServed == null) return;
            for (int k = 0; k < this.matrixServed.Length; k++)
            {
                int up = (this.matrixServed[k] - next.matrixServed[k]) / 2;
                if (up <= 0) continue;
                int upInc = (int)((long)this.matrixIncServed[k] * up / this.matrixServed[k]);
                next.matrixServed[k] += up;
                next.matrixIncServed[k] += upInc;
                this.matrixServed[k] -= up;
                this.matrixIncServed[k] -= upInc;
            }
            return;
        }
        if (this.recipeId != next.recipeId || this.served == null || next.served == null || this.produced == null || next.produced == null) return;
        for (int i = 0; i < this.served.Length; i++)
        {
            int up = (this.served[i] - next.served[i]) / 2;
            if (up <= 0) continue;
            int upInc = (int)((long)this.incServed[i] * up / this.served[i]);
            next.served[i] += up;
            next.incServed[i] += upInc;
            this.served[i] -= up;
            this.incServed[i] -= upInc;
        }
        int outputs = this.produced.Length;
        for (int k = 0; k < outputs; k++)
        {
            int moved = next.produced[k];
            if (moved <= 0) continue;
            this.produced[k] += moved;
            next.produced[k] -= moved;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        pcPool[this.pcId].SetRequiredEnergy(this.replicating || this.researchMode && this.techId > 0, 1000 + this.extraPowerRatio);
    }
}

public partial struct FractionatorComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int belt1;
    public int belt2;
    public int fluidId;
    public int productId;
    public float produceProb;
    public int fluidInputCount;
    public int fluidInputInc;
    public int fluidInputMax;
    public int fluidOutputCount;
    public int fluidOutputInc;
    public int fluidOutputMax;
    public int productOutputCount;
    public int productOutputMax;
    public int progress;
    public uint seed;
    public bool fractionSuccess;
    public bool isWorking;

    // Every 10000 progress one fluid item is processed: with produceProb it becomes a product, otherwise it
    // passes to the fluid output. belt1 takes the fluid output, belt2 the product.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(PlanetFactory factory, float power, SignData[] signPool, int[] productRegister, int[] consumeRegister)
    {
        CargoTraffic traffic = factory.cargoTraffic;
        this.isWorking = power >= 0.1f && this.fluidInputCount > 0 && this.fluidOutputCount < this.fluidOutputMax && this.productOutputCount < this.productOutputMax;
        if (this.isWorking)
        {
            int incPer = this.fluidInputInc / this.fluidInputCount;
            int level = incPer > 10 ? 10 : incPer;
            this.progress += (int)(power * 166.66666666666666 * (1.0 + Cargo.accTableMilli[level]) + 0.5);
            while (this.progress >= 10000 && this.fluidInputCount > 0)
            {
                this.progress -= 10000;
                incPer = this.fluidInputInc / this.fluidInputCount;
                this.seed = this.seed * 1664525u + 1013904223u;
                this.fractionSuccess = (this.seed >> 8) / 16777216.0 < this.produceProb;
                if (this.fractionSuccess)
                {
                    this.productOutputCount++;
                    lock (productRegister) { productRegister[this.productId]++; }
                    this.fluidInputCount--;
                    this.fluidInputInc -= incPer;
                    lock (consumeRegister) { consumeRegister[this.fluidId]++; }
                }
                else
                {
                    this.fluidInputCount--;
                    this.fluidInputInc -= incPer;
                    this.fluidOutputCount++;
                    this.fluidOutputInc += incPer;
                }
            }
        }
        if (traffic != null)
        {
            if (this.fluidOutputCount > 0 && this.belt1 > 0)
            {
                byte inc = (byte)Math.Min(255, this.fluidOutputInc / this.fluidOutputCount);
                if (traffic.TryInsertItemAtHead(this.belt1, this.fluidId, 1, inc))
                {
                    this.fluidOutputCount--;
                    this.fluidOutputInc -= inc;
                }
            }
            if (this.productOutputCount > 0 && this.belt2 > 0 && traffic.TryInsertItemAtHead(this.belt2, this.productId, 1, 0))
                this.productOutputCount--;
        }
        if (signPool != null && this.entityId > 0 && this.entityId < signPool.Length)
            signPool[this.entityId].signType = this.isWorking ? 0u : 1u;
        return this.isWorking ? 1u : 0u;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        int level = this.fluidInputCount > 0 ? Math.Min(10, this.fluidInputInc / this.fluidInputCount) : 0;
        double ratio = Cargo.powerTableRatio[level];
        pcPool[this.pcId].SetRequiredEnergy(this.isWorking, (int)(1000.0 * ratio));
    }
}

public partial struct EjectorComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int bulletId;
    public int bulletCount;
    public int bulletInc;
    public int chargeSpend;
    public int coldSpend;
    public int time;
    public int direction;
    public int launchCount;
    public bool incUsed;

    // direction 1 charges (faster with sprayed sails), then a sail is launched; -1 cools down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(float power, int[] consumeRegister)
    {
        if (power < 0.1f) return 0u;
        if (this.direction == 0) this.direction = 1;
        if (this.direction == 1)
        {
            if (this.bulletCount <= 0) { this.time = 0; return 0u; }
            int level = Math.Min(10, this.bulletInc / this.bulletCount);
            if (level > 0) this.incUsed = true;
            this.time += (int)(power * 10000.0 * (1.0 + Cargo.accTableMilli[level]));
            if (this.time < this.chargeSpend) return 1u;
            this.bulletInc -= level;
            this.bulletCount--;
            if (consumeRegister != null) consumeRegister[this.bulletId]++;
            // In this stub a launch only adds to launchCount and no sail goes anywhere. In the
            // game, a sail launched by an ejector joins the Dyson swarm around its star.
            this.launchCount++;
            this.direction = -1;
            this.time = 0;
            return 1u;
        }
        this.time += (int)(power * 10000.0);
        if (this.time >= this.coldSpend) { this.direction = 1; this.time = 0; }
        return 1u;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        int level = this.bulletCount > 0 ? Math.Min(10, this.bulletInc / this.bulletCount) : 0;
        pcPool[this.pcId].SetRequiredEnergy(this.bulletCount > 0, 1000 + Cargo.powerTable[level]);
    }
}

public partial struct SiloComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int bulletId;
    public int bulletCount;
    public int bulletInc;
    public int chargeSpend;
    public int coldSpend;
    public int time;
    public int direction;
    public int launchCount;
    public bool incUsed;

    // Same cycle as the ejector, launching rockets.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint InternalUpdate(float power, int[] consumeRegister)
    {
        if (power < 0.1f) return 0u;
        if (this.direction == 0) this.direction = 1;
        if (this.direction == 1)
        {
            if (this.bulletCount <= 0) { this.time = 0; return 0u; }
            int level = Math.Min(10, this.bulletInc / this.bulletCount);
            if (level > 0) this.incUsed = true;
            this.time += (int)(power * 10000.0 * (1.0 + Cargo.accTableMilli[level]));
            if (this.time < this.chargeSpend) return 1u;
            this.bulletInc -= level;
            this.bulletCount--;
            if (consumeRegister != null) consumeRegister[this.bulletId]++;
            // In this stub a launch only adds to launchCount and nothing is added to any Dyson
            // sphere. In the game, a rocket launched by a silo becomes part of the sphere around
            // its star.
            this.launchCount++;
            this.direction = -1;
            this.time = 0;
            return 1u;
        }
        this.time += (int)(power * 10000.0);
        if (this.time >= this.coldSpend) { this.direction = 1; this.time = 0; }
        return 1u;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        int level = this.bulletCount > 0 ? Math.Min(10, this.bulletInc / this.bulletCount) : 0;
        pcPool[this.pcId].SetRequiredEnergy(this.bulletCount > 0, 1000 + Cargo.powerTable[level]);
    }
}

public enum EInserterStage { Picking, Sending, Inserting, Returning }

public partial struct InserterComponent
{
    public int id;
    public int entityId;
    public int pickTarget;
    public int insertTarget;
    public int pickOffset;
    public int insertOffset;
    public int filter;
    public int stt;
    public int time;
    public EInserterStage stage;
    public int itemId;
    public byte itemCount;
    public byte itemInc;

    // Travel advances (int)(power * 10000) per tick; one trip takes stt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(PlanetFactory factory, float power)
    {
        // In this stub the animated update moves the arm exactly as InternalUpdateNoAnim does and
        // keeps no animation state. In the game, the animated update also records the arm's motion
        // for display.
        int advance = (int)(power * 10000f);
        Step(factory, advance);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdateNoAnim(PlanetFactory factory, float power)
    {
        int advance = (int)(power * 10000f);
        Step(factory, advance);
    }

    void Step(PlanetFactory factory, int advance)
    {
        switch (this.stage)
        {
            case EInserterStage.Picking:
            {
                int item = factory.PickFrom(this.pickTarget, this.pickOffset, this.filter, factory.NeedsOf(this.insertTarget), out byte count, out byte inc);
                if (item <= 0) return;
                this.itemId = item;
                this.itemCount = count;
                this.itemInc = inc;
                this.stage = EInserterStage.Sending;
                this.time = 0;
                return;
            }
            case EInserterStage.Sending:
                this.time += advance;
                if (this.time >= this.stt) { this.stage = EInserterStage.Inserting; this.time = this.stt; }
                return;
            case EInserterStage.Inserting:
            {
                int accepted = factory.InsertInto(this.insertTarget, this.insertOffset, this.itemId, this.itemCount, this.itemInc, out byte remain);
                if (accepted <= 0) return;
                this.itemCount = (byte)(this.itemCount - accepted);
                this.itemInc = remain;
                if (this.itemCount > 0) return;
                this.itemId = 0;
                this.itemInc = 0;
                this.stage = EInserterStage.Returning;
                this.time = 0;
                return;
            }
            default:
                this.time += advance;
                if (this.time >= this.stt) { this.stage = EInserterStage.Picking; this.time = 0; }
                return;
        }
    }
}

public partial struct InserterPose
{
    public Vector3 pos2;
}
